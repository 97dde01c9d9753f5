using RoR2;
using UnityEngine;
using UnityEngine.XR;

namespace VRMod
{
    // The hands: one HandController per connected controller, following its pose in the camera
    // rig's tracking space. The local body's hands are built from its model; in the menus (no body)
    // the Acolyte's Reaper hands are. Each frame the local body aims along the dominant hand.
    internal static class MotionControls
    {
        private static HandController left, right;

        internal static CharacterBody currentBody { get; private set; }
        internal static bool HandsReady => left && right;

        internal static void Init()
        {
            RoR2Application.onUpdate += Update;
            // With ControllerMovementDirection on, the game's move vector (turned by the view's yaw)
            // is turned by the dominant hand's yaw instead.
            On.RoR2.PlayerCharacterMasterController.Update += (orig, self) =>
            {
                orig(self);
                InputBankTest input = self.bodyInputs;
                CameraRigController rig = Utils.localCameraRig;
                if (!ModConfig.ControllerMovementDirection.Value || !HandsReady || !input || !rig || !rig.sceneCam
                    || !self.hasEffectiveAuthority || input.GetComponent<CharacterBody>() != currentBody) return;
                float yaw = GetHandByDominance(false).muzzle.transform.eulerAngles.y - rig.sceneCam.transform.eulerAngles.y;
                input.moveVector = Quaternion.Euler(0f, yaw, 0f) * input.moveVector;
            };
        }

        internal static HandController GetHandBySide(bool leftSide) => leftSide ? left : right;

        // false: the dominant hand (the left one with the Left-handed option).
        internal static HandController GetHandByDominance(bool nonDominant) => GetHandBySide(ModConfig.LeftHanded.Value != nonDominant);

        // The config name of the body's current form: its prefab's name, with "_Reaper" in the Acolyte's Reaper form.
        internal static string FormName(CharacterBody body)
        {
            string name = body.name.Replace("(Clone)", "").Trim();
            AcolyteBodySwapController swap = body.GetComponent<AcolyteBodySwapController>();
            return swap && swap.isReaperForm ? name + "_Reaper" : name;
        }

        /// <summary>Drops both hands so they are built again for the body (or the menu hands with none).</summary>
        internal static void SetHandPair(CharacterBody body)
        {
            currentBody = body;
            if (left) left.ClearHand();
            if (right) right.ClearHand();
            StaticLogger.LogInfo("[VR hands] Hands set for " + (body ? "'" + FormName(body) + "'" : "the menus") + ".");
        }

        private static void Update()
        {
            if (!left) left = HandController.Create(XRNode.LeftHand);
            if (!right) right = HandController.Create(XRNode.RightHand);
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // A destroyed body counts as none, so its hands go too.
            if (!body) body = null;
            if (!ReferenceEquals(body, currentBody)) SetHandPair(body);
            if (left) left.Follow(currentBody);
            if (right) right.Follow(currentBody);
            if (!currentBody && left && right) MenuHandsStep();

            // The body's aim follows the dominant hand's muzzle.
            if (!HandsReady || !currentBody || !currentBody.inputBank) return;
            Transform muzzle = GetHandByDominance(false).muzzle.transform;
            currentBody.inputBank.aimOrigin = muzzle.position;
            currentBody.inputBank.aimDirection = muzzle.forward;
        }

        // Menus: the right hand is the Reaper hand (retried each frame until built), the left its mirror copy.
        private static void MenuHandsStep()
        {
            if (!right.hand) right.SetHand(MenuHands.TryBuild(right));
            if (right.hand && !left.mirror)
            {
                left.SetMirror(MenuHands.MirrorCopy(right.hand));
            }
            if (!right.hand) return;
            MenuHandsCamera.Ensure();
            Utils.SetLayerRecursive(right.hand.gameObject, MenuHandsCamera.HandLayer);
            if (left.mirror) Utils.SetLayerRecursive(left.mirror, MenuHandsCamera.HandLayer);
        }
    }
}
