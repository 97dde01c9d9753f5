// Stand-in for the Unity engine's UI event system (UnityEngine.EventSystems): the current selection
// and the events sent to the handlers on a game object.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Imitates Unity's UI event system: ExecuteEvents.Execute calls a handler interface on each
    /// active, enabled component of a target, and EventSystem.SetSelectedGameObject uses it to send
    /// deselect to the old selection, then select to the new one.
    /// </summary>
    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T>(T handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static readonly EventFunction<ISelectHandler> selectHandler = (h, d) => h.OnSelect(d);
        public static readonly EventFunction<IDeselectHandler> deselectHandler = (h, d) => h.OnDeselect(d);

        /// <summary>Sends the event to every enabled handler on the object; true when one took it.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (!target) return false;
            bool handled = false;
            foreach (T h in target.GetComponents<T>())
                if (h is Behaviour b && b.isActiveAndEnabled) { functor(h, eventData); handled = true; }
            return handled;
        }
    }

    public class EventSystem : UIBehaviour
    {
        private GameObject selected;

        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject => selected ? selected : null;

        public void SetSelectedGameObject(GameObject selection)
        {
            if (selection == selected) return;
            var data = new BaseEventData(this);
            ExecuteEvents.Execute(currentSelectedGameObject, data, ExecuteEvents.deselectHandler);
            selected = selection;
            ExecuteEvents.Execute(selection, data, ExecuteEvents.selectHandler);
        }

        protected virtual void OnEnable() { if (!current) current = this; }
        /// <summary>
        /// Update is empty, so no input is read and no pointer or navigation events are raised;
        /// Unity's EventSystem drives its input modules every frame.
        /// </summary>
        protected virtual void Update() { }
    }
}

namespace UnityEngine.Networking
{
    // Stand-in for the Unity engine's networking: a connection to another player.
    public class NetworkConnection
    {
    }
}
