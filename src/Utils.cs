using RoR2;
using UnityEngine;

namespace VRMod
{
    // Small shared look-ups about the local player.
    internal static class Utils
    {
        internal static bool IsLocalBody(CharacterBody body) => body && LocalUserManager.GetFirstLocalUser()?.cachedBody == body;

        // The local user's camera rig; in the menus, where no user has one, the menu's rig.
        internal static CameraRigController localCameraRig
        {
            get
            {
                CameraRigController rig = LocalUserManager.GetFirstLocalUser()?.cameraRigController;
                return rig ? rig : CameraRigController.readOnlyInstancesList.Count > 0 ? CameraRigController.readOnlyInstancesList[0] : null;
            }
        }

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
