// Stand-in for the Unity engine's UI event system (UnityEngine.EventSystems): the current selection.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        private GameObject selected;

        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject => selected ? selected : null;
        public void SetSelectedGameObject(GameObject selection) { selected = selection; }

        protected virtual void OnEnable() { if (!current) current = this; }
    }
}

namespace UnityEngine.Networking
{
    // Stand-in for the Unity engine's networking: a connection to another player.
    public class NetworkConnection
    {
        public int connectionId;
    }
}
