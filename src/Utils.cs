using RoR2;
using UnityEngine;

namespace VRMod
{
    // Small shared look-ups about the local player.
    internal static class Utils
    {
        internal static bool IsLocalBody(CharacterBody body) => body && LocalUserManager.GetFirstLocalUser()?.cachedBody == body;

        internal static CameraRigController localCameraRig => LocalUserManager.GetFirstLocalUser()?.cameraRigController;

        // A menu has the cursor (the main menu, the pause screen, a picker).
        internal static bool isUsingUI
        {
            get
            {
                var es = LocalUserManager.GetFirstLocalUser()?.eventSystem;
                return es && es.isCursorVisible;
            }
        }

        internal static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform) SetLayerRecursive(child.gameObject, layer);
        }
    }
}
