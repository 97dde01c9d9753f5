using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace VRMod
{
    // While the local body is in a shield dash state, the aim ray the states read (BaseState.GetAimRay) is
    // pointed along the dominant hand's muzzle, or along the camera when movement does not follow the controller
    // or no hands are ready. A late-update writer also keeps the body's inputBank.aimDirection pointed that way.
    internal static class ShieldDashDirection
    {
        /// <summary>
        /// Set after the first message so the direction is logged once per process, whichever path
        /// gets there first.
        /// </summary>
        private static bool logged;

        /// <summary>
        /// InDash runs on every aim-ray request and every frame, so the Body machine is looked up
        /// again only when the body changes.
        /// </summary>
        private static CharacterBody cachedBody;
        private static EntityStateMachine cachedBodyMachine;

        internal static void Init()
        {
            On.EntityStates.BaseState.GetAimRay += (orig, self) =>
            {
                Ray ray = orig(self);
                // Only the authority's own aim is redirected. Other bodies, and frames outside the
                // dash, get the game's ray unchanged.
                if (self.characterBody && self.isAuthority && InDash(self.characterBody))
                {
                    Vector3 dir = MoveForward();
                    // A zero vector means neither hand nor camera is available. The 0.0001
                    // squared-length check (length 0.01) keeps the game's ray then.
                    if (dir.sqrMagnitude > 0.0001f)
                    {
                        Log();
                        return new Ray(ray.origin, dir);
                    }
                }
                return ray;
            };

            // The writer's object survives scene loads and is kept out of the hierarchy and out of
            // saves.
            GameObject go = new GameObject("VRMod ShieldDashDirection");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<LateWriter>();
        }

        private static bool InDash(CharacterBody body)
        {
            // Only the body MotionControls tracks counts, and only while this client has effective
            // authority over it.
            if (body != MotionControls.currentBody || !body.hasEffectiveAuthority) return false;
            if (cachedBody != body)
            {
                cachedBody = body;
                cachedBodyMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            }
            if (!cachedBodyMachine || cachedBodyMachine.state == null) return false;

            EntityState state = cachedBodyMachine.state;
            // The prep-charge state is matched by type, the dash states themselves by type name.
            if (state is EntityStates.Enforcer.BaseShieldDashPrepCharge) return true;
            string name = state.GetType().Name;
            // Any state type whose name starts with these prefixes matches, so variants named this
            // way are covered too.
            return name.StartsWith("ProxyShieldDash") || name.StartsWith("ShieldDashOverlap");
        }

        private static void Log()
        {
            if (logged) return;
            logged = true;
            VRMod.StaticLogger.LogInfo("[VR enforcer] Shield dash follows the movement direction (" +
                (ModConfig.ControllerMovementDirection.Value && MotionControls.HandsReady
                    ? "controller" : "head") + ").");
        }

        // The dominant hand's muzzle forward when movement follows the controller, else the camera's forward;
        // zero when neither is available.
        private static Vector3 MoveForward()
        {
            if (ModConfig.ControllerMovementDirection.Value && MotionControls.HandsReady)
            {
                HandController hand = MotionControls.GetHandByDominance(false);
                if (hand && hand.muzzle) return hand.muzzle.transform.forward;
            }
            CameraRigController rig = Utils.localCameraRig;
            if (rig && rig.sceneCam) return rig.sceneCam.transform.forward;
            return Vector3.zero;
        }

        // Keeps `inputBank.aimDirection` pointed along MoveForward() every frame while the dash state runs.
        private class LateWriter : MonoBehaviour
        {
            private void LateUpdate()
            {
                CharacterBody body = MotionControls.currentBody;
                if (!body || !body.inputBank || !InDash(body)) return;
                Vector3 dir = MoveForward();
                // Same cut-off as the aim-ray hook: with no hand or camera, aimDirection is left
                // as the game set it.
                if (dir.sqrMagnitude < 0.0001f) return;
                body.inputBank.aimDirection = dir;
                Log();
            }
        }
    }
}
