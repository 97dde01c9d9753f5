// Stand-in for Rewired (the game's input library): players and their controllers. The VR plug-in
// makes a custom controller and sets its buttons and axes; the game reads a player's actions,
// whose ids are the controller elements' ids (the controller's element map is one to one).
using System.Collections.Generic;

namespace Rewired
{
    public class Controller
    {
        internal readonly Dictionary<int, bool> buttons = new Dictionary<int, bool>();
        internal readonly Dictionary<int, float> axes = new Dictionary<int, float>();
        public bool GetButtonById(int elementId) => buttons.TryGetValue(elementId, out bool b) && b;
        public float GetAxisById(int elementId) => axes.TryGetValue(elementId, out float a) ? a : 0f;
    }

    public class CustomController : Controller
    {
        public void SetButtonValueById(int elementId, bool value) => buttons[elementId] = value;
        public void SetAxisValueById(int elementId, float value) => axes[elementId] = value;
    }

    public class Player
    {
        public readonly ControllerHelper controllers = new ControllerHelper();

        public bool GetButton(int actionId)
        {
            foreach (Controller c in controllers.list) if (c.GetButtonById(actionId)) return true;
            return false;
        }

        public float GetAxis(int actionId)
        {
            float value = 0f;
            foreach (Controller c in controllers.list) { float a = c.GetAxisById(actionId); if (System.Math.Abs(a) > System.Math.Abs(value)) value = a; }
            return value;
        }

        public class ControllerHelper
        {
            internal readonly List<Controller> list = new List<Controller>();
            public void AddController(Controller controller, bool removeFromOtherPlayers) { if (!list.Contains(controller)) list.Add(controller); }
        }
    }

    public static class ReInput
    {
        public static readonly ControllerHelper controllers = new ControllerHelper();

        public class ControllerHelper
        {
            public CustomController CreateCustomController(int customControllerSourceId) => new CustomController();
        }
    }
}
