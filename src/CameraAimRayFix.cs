using RoR2;
using UnityEngine;

namespace VRMod
{
    // Skill states and equipment can ask for a camera aim ray. For the local body those requests are answered
    // with the hand aim ray (GetAimRay) and the caller's inputBank instead, so the local player's skills and
    // equipment follow the aiming hand.
    internal static class CameraAimRayFix
    {
        private static bool logged;

        internal static void Init()
        {
            On.EntityStates.BaseState.GetCameraAimRay += (orig, self) =>
            {
                // Bodies other than the local one keep the game's camera ray.
                if (!self.characterBody || !Utils.IsLocalBody(self.characterBody)) return orig(self);
                Log();
                // GetAimRay is the hooked aim ray, so during a shield dash this also follows the
                // dash direction.
                return new InputBankTest.AimRayInfo(self.GetAimRay(), self.inputBank);
            };
            On.EntityStates.BaseState.GetCameraAimRay_string += (orig, self, muzzle) =>
                self.characterBody && Utils.IsLocalBody(self.characterBody) ? self.GetCameraAimRay() : orig(self, muzzle);
            On.RoR2.EquipmentSlot.GetCameraAimRay += (orig, self) =>
                self.characterBody && Utils.IsLocalBody(self.characterBody)
                    ? new InputBankTest.AimRayInfo(self.GetAimRay(), self.inputBank) : orig(self);
        }

        private static void Log()
        {
            if (logged) return;
            logged = true;
            VRMod.StaticLogger.LogInfo("[VR aim] Skills use the game's new camera aim ray - redirected to the hand aim ray.");
        }
    }
}
