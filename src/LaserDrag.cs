using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRMod
{
    // The laser trigger: a press on the laser's selection clicks it; held on a scroll list and moved,
    // it drags the list.
    internal static class LaserDrag
    {
        /// <summary>Laser travel, in the list's units, before a held trigger starts dragging.</summary>
        private const float Threshold = 10f;

        private static ScrollRect target;
        private static float startY, startPosition;
        private static bool prevHeld;

        internal static bool Dragging { get; private set; }

        internal static void Init()
        {
            RoR2Application.onUpdate += Tick;
        }

        private static void Tick()
        {
            GazeSelect.UpdateLaserHand();
            bool held = GazeSelect.LaserActive && GazeSelect.LaserTriggerHeld;
            if (held && !prevHeld)
            {
                var es = LocalUserManager.GetFirstLocalUser()?.eventSystem;
                // Stands where the game's click on A stands: buttons the game ignores A on are left to GazeSelect's press.
                if (GazeSelect.LaserOnSelection && !(es.currentSelectedGameObject.GetComponent<MPButton>() is MPButton b && b.disableGamepadClick))
                    ExecuteEvents.Execute(es.currentSelectedGameObject, new PointerEventData(es), ExecuteEvents.pointerClickHandler);
                target = null;
                foreach (ScrollRect scroll in Object.FindObjectsOfType<ScrollRect>())
                    if (scroll.vertical && scroll.content && LocalY(scroll, out startY)) { target = scroll; break; }
                if (target) startPosition = target.verticalNormalizedPosition;
            }
            if (held && target && LocalY(target, out float y))
            {
                float moved = y - startY;
                if (!Dragging && Mathf.Abs(moved) > Threshold)
                {
                    Dragging = true;
                    StaticLogger.LogInfo("[VR laser] Dragging '" + target.name + "'.");
                }
                RectTransform view = target.viewport ? target.viewport : (RectTransform)target.transform;
                float range = target.content.rect.height - view.rect.height;
                if (Dragging && range > 0f) target.verticalNormalizedPosition = Mathf.Clamp01(startPosition - moved / range);
            }
            if (!held)
            {
                Dragging = false;
                target = null;
            }
            prevHeld = held;
        }

        // Where the laser meets the list's viewport, in its units; false when it misses it.
        private static bool LocalY(ScrollRect scroll, out float y)
        {
            y = 0f;
            RectTransform view = scroll.viewport ? scroll.viewport : (RectTransform)scroll.transform;
            Ray ray = MotionControls.GetHandBySide(GazeSelect.LaserLeft).uiRay;
            if (!GazeSelect.Hit(view, ray, out _, out Vector3 point)) return false;
            y = view.InverseTransformPoint(point).y;
            return true;
        }
    }
}
