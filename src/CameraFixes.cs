using RoR2;
using UnityEngine;

namespace VRMod
{
    // Places the view again for the body's current form: on the frame after a request, the tracking
    // space takes the form's ViewScale (0 leaves the scale as it is).
    internal static class CameraFixes
    {
        private static string pendingReason;

        internal static void Init()
        {
            RoR2Application.onUpdate += Tick;
        }

        internal static void RequestReanchor(string reason)
        {
            pendingReason = reason;
        }

        private static void Tick()
        {
            if (pendingReason == null) return;
            string reason = pendingReason;
            pendingReason = null;
            CharacterBody body = MotionControls.currentBody;
            CameraRigController rig = Utils.localCameraRig;
            if (!body || !rig || !rig.sceneCam) return;
            string form = MotionControls.FormName(body);
            float viewScale = ModConfig.BindRuntimeHand(form, "ViewScale", 0f, "View scale for this form; 0 keeps the game's. Live on the next form change.").Value;
            ModConfig.FlushIfDirty();
            if (viewScale > 0f) HandController.TrackingSpace(rig).localScale = Vector3.one * viewScale;
            StaticLogger.LogInfo("[VR view] Re-anchored for '" + form + "' (" + reason + "), view scale " + (viewScale > 0f ? viewScale.ToString("0.##") : "unchanged") + ".");
        }
    }
}
