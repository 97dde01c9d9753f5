using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VRMod
{
    // The game suppresses movement input while a UI element holds event-system
    // selection. A selection left behind after the pause menu closes can leave
    // a frozen-looking character.
    //
    // This guard removes that failure mode: while pause is off and a run is
    // going, stale selection inside pause/settings/HUD UI is cleared. Pickup
    // and drone picker panels keep their selection.
    internal static class UIFocusGuard
    {
        private static float nextCheck;

        internal static void Init()
        {
            RoR2Application.onUpdate += Tick;
        }

        private static void Tick()
        {
            // Throttled to four checks a second. Unscaled time keeps the check running while the
            // time scale is 0.
            if (Time.unscaledTime < nextCheck)
                return;
            nextCheck = Time.unscaledTime + 0.25f; // a UI-selection check needs no more

            // While paused, or outside a run, a selection is expected and left alone.
            if (PauseManager.isPaused || !Run.instance)
                return;

            try
            {
                MPEventSystem es = LocalUserManager.GetFirstLocalUser()?.eventSystem;
                // A visible cursor means the player is using the UI on purpose.
                if (!es || es.isCursorVisible)
                    return;

                GameObject sel = es.currentSelectedGameObject;
                if (!sel)
                    return;

                // Never clear focus inside the pickup or drone picker panels.
                if (sel.activeInHierarchy)
                {
                    if (sel.GetComponentInParent<PickupPickerPanel>() ||
                        sel.GetComponentInParent<RemoteOperationDronePickerPanel>())
                        return;
                }

                bool staleUi =
                    !sel.activeInHierarchy ||
                    // Pause menu content, the mod's settings panel and the HUD:
                    sel.GetComponentInParent<PauseScreenController>() ||
                    IsUnderSettings(sel.transform) ||
                    sel.GetComponentInParent<HUD>();
                if (!staleUi)
                    return; // other gameplay UI keeps its focus

                es.SetSelectedGameObject(null);
                StaticLogger.LogInfo("[VR focus] Cleared stale UI selection '" + sel.name +
                    "' after the pause menu closed (it kept the game in UI-focus and blocked movement).");
            }
            catch
            {
                // Best-effort only: never let this throw into Unity's Update loop.
            }
        }

        // Walk up to 12 parents looking for settings or pause-screen objects by name.
        private static bool IsUnderSettings(Transform t)
        {
            // The walk is bounded at 12 levels; a matching ancestor higher up is not found. Prefix
            // matching also catches suffixed names such as "...(Clone)".
            for (int depth = 0; t && depth < 12; depth++, t = t.parent)
            {
                string n = t.name;
                if (n.StartsWith("SettingsPanel") || n.StartsWith("SettingsSubPanel") ||
                    n.StartsWith("VRModSetting") || n.StartsWith("PauseScreen"))
                    return true;
            }
            return false;
        }
    }
}
