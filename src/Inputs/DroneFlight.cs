using RoR2;
using Rewired;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;

namespace VRMod.Inputs
{
    /// <summary>
    /// Flying a non-survivor flier body (such as a drone). While the local user's body is a
    /// flier that is not a survivor, a PlayerCharacterMasterController.Update hook rewrites the
    /// body's move vector: the left stick steers in camera terms (forward includes the camera's
    /// pitch, x strafes), the right grip climbs and the left grip sinks. While flying, the grip
    /// and sprint elements are held low so they fire nothing.
    /// </summary>
    internal static class DroneFlight
    {
        /// <summary>
        /// Rewired element ids on the VR CustomController; they must match the controller's element
        /// map.
        /// </summary>
        private const int LeftGripElement = 10;
        private const int RightGripElement = 11;
        private const int SprintElement = 13;

        /// <summary>Stick and grip travel ignored before input registers.</summary>
        private const float Deadzone = 0.15f;

        private static bool active;

        private static float climb;

        private static float descend;

        private static Vector2 stick;

        private static bool logged;

        internal static bool Active
        {
            get
            {
                return active;
            }
        }

        internal static void Init()
        {
            On.RoR2.PlayerCharacterMasterController.Update += (orig, self) =>
            {
                orig(self);
                // Runs after orig so it overrides the move vector the game just computed; only the
                // authoritative local controller is rewritten.
                if (!active || !self.hasEffectiveAuthority)
                {
                    return;
                }
                var input = self.bodyInputs;
                if (!input)
                {
                    return;
                }
                Vector3 mv;
                if (TryGetHeadForward(out var forward, out var flatRight))
                {
                    // Forward keeps the camera pitch, so pushing the stick while looking down also
                    // sinks the body.
                    mv = forward * stick.y + flatRight * stick.x;
                }
                else
                {
                    // With no camera, the game's own move vector is kept and only the grips are
                    // added.
                    mv = input.moveVector;
                }
                // Both grips fully held cancel out: 1 - 1 = 0 vertical.
                mv += Vector3.up * (climb - descend);
                // Clamps only above length 1, so stick forward plus full climb (about 1.41)
                // becomes a unit diagonal while partial inputs keep their size.
                if (mv.sqrMagnitude > 1f)
                {
                    mv.Normalize();
                }
                input.moveVector = mv;
            };
        }

        internal static void Poll()
        {
            bool wasActive = active;
            // Cleared at the start of every poll so a stale climb or stick never outlives the
            // flier body.
            active = false;
            climb = descend = 0f;
            stick = Vector2.zero;
            var user = LocalUserManager.GetFirstLocalUser();
            var master = user?.cachedMasterController;
            var body = user?.cachedBody;
            if (!master || !body || !master.bodyIsFlier)
            {
                return;
            }
            // Survivor bodies keep their regular controls; only other fliers are flown this way.
            if (SurvivorCatalog.GetSurvivorIndexFromBodyIndex(body.bodyIndex) != SurvivorIndex.None)
            {
                return;
            }
            active = true;
            climb = GripAmount(XRNode.RightHand);
            stick = StickAmount(XRNode.LeftHand);
            descend = GripAmount(XRNode.LeftHand);
            if (!wasActive)
            {
                // Re-arms the one-time steering log for each new flight.
                logged = false;
                StaticLogger.LogInfo("[VR drone] Flying '" + body.name +
                    "': right grip = up, left grip = down (grips do not fire skills while flying).");
            }
        }

        /// <summary>
        /// Must run after the regular bindings write these elements, or they would overwrite the
        /// lowered state.
        /// </summary>
        internal static void Apply(CustomController vr)
        {
            if (!active)
            {
                return;
            }
            // The grips belong to the flight while it lasts (up/down); sprint stays off too.
            vr.SetButtonValueById(LeftGripElement, false);
            vr.SetButtonValueById(RightGripElement, false);
            vr.SetButtonValueById(SprintElement, false);
        }

        /// <summary>Camera forward and its horizontal right - the same frame the game steers movement in.</summary>
        private static bool TryGetHeadForward(out Vector3 forward, out Vector3 flatRight)
        {
            forward = Vector3.forward;
            flatRight = Vector3.right;
            Transform camera = null;
            try
            {
                var rig = CameraRigController.readOnlyInstancesList.Count > 0
                    ? CameraRigController.readOnlyInstancesList[0]
                    : null;
                if (rig && rig.sceneCam)
                {
                    camera = rig.sceneCam.transform;
                }
            }
            catch
            {
            }
            if (!camera && Camera.main)
            {
                camera = Camera.main.transform;
            }
            if (!camera)
            {
                return false;
            }
            forward = camera.forward;
            flatRight = Vector3.ProjectOnPlane(camera.right, Vector3.up);
            // Camera right lying close to vertical (a rolled camera) projects to near zero, so
            // right is rebuilt from forward instead.
            if (flatRight.sqrMagnitude < 0.0001f)
            {
                flatRight = Vector3.Cross(Vector3.up, forward);
            }
            flatRight.Normalize();
            if (!logged)
            {
                logged = true;
                StaticLogger.LogInfo($"[VR drone] steering from '{camera.name}' " +
                    $"(pitch {Vector3.SignedAngle(Vector3.ProjectOnPlane(forward, Vector3.up), forward, camera.right):F0}°).");
            }
            return true;
        }

        private static Vector2 StickAmount(XRNode node)
        {
            var device = InputDevices.GetDeviceAtXRNode(node);
            if (!device.isValid || !device.TryGetFeatureValue(CommonUsages.primary2DAxis, out var raw))
            {
                return Vector2.zero;
            }
            float mag = raw.magnitude;
            if (mag <= Deadzone)
            {
                return Vector2.zero;
            }
            // Rescales past the deadzone so output starts at 0: magnitude 0.575 gives (0.575 -
            // 0.15) / 0.85 = 0.5, direction unchanged.
            return (raw / mag) * Mathf.Clamp01((mag - Deadzone) / (1f - Deadzone));
        }

        /// <summary>0..1 amount of the grip: analog axis first, button press as fallback.</summary>
        private static float GripAmount(XRNode node)
        {
            var device = InputDevices.GetDeviceAtXRNode(node);
            if (!device.isValid)
            {
                return 0f;
            }
            if (device.TryGetFeatureValue(CommonUsages.grip, out float axis) && axis > Deadzone)
            {
                return Mathf.Clamp01((axis - Deadzone) / (1f - Deadzone));
            }
            // A device without an analog grip, or with the grip inside the deadzone, reads 0 or 1
            // from the button.
            bool pressed = InputHelpers.IsPressed(device, InputHelpers.Button.GripButton, out bool isPressed) && isPressed;
            return pressed ? 1f : 0f;
        }
    }
}
