using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

namespace VRMod
{
    // One controller: follows its pose in the tracking space, carries the built hand (or the plain
    // pointer while there is none), the muzzle the body aims along, the menu laser and the wrist HUD.
    internal class HandController : MonoBehaviour
    {
        internal class SmallHud : MonoBehaviour
        {
            internal Canvas Canvas;
        }

        internal XRNode xrNode;
        internal Hand hand;
        internal GameObject mirror;
        internal GameObject muzzle;
        internal SmallHud smallHud;
        private GameObject pointer, cylinder;
        private string aimName;
        private BepInEx.Configuration.ConfigEntry<float> aimX, aimY, aimZ;
        private Quaternion aimBase = Quaternion.identity;

        /// <summary>True while the game's intro scene is loaded.</summary>
        internal static bool IntroLoaded => SceneManager.GetActiveScene().name == "intro";

        private bool Left => xrNode == XRNode.LeftHand;

        /// <summary>The menu laser: from the controller, offset by the laser pose for its side.</summary>
        internal Ray uiRay => new Ray(transform.TransformPoint(MenuHands.LaserPos(Left)), transform.rotation * MenuHands.LaserRot(Left) * Vector3.forward);

        internal static HandController Create(XRNode node)
        {
            if (!InputDevices.GetDeviceAtXRNode(node).isValid) return null;
            var go = new GameObject(node == XRNode.LeftHand ? "VR Left Hand" : "VR Right Hand");
            DontDestroyOnLoad(go);
            HandController c = go.AddComponent<HandController>();
            c.xrNode = node;
            c.muzzle = new GameObject("Muzzle");
            c.muzzle.transform.SetParent(go.transform, false);
            c.muzzle.transform.localPosition = new Vector3(0f, 0f, 0.1f);

            var hud = new GameObject("SmallHud", typeof(RectTransform));
            hud.transform.SetParent(go.transform, false);
            hud.transform.localPosition = new Vector3(0f, 0.05f, -0.1f);
            hud.transform.localScale = Vector3.one * 0.0005f;
            c.smallHud = hud.AddComponent<SmallHud>();
            c.smallHud.Canvas = hud.AddComponent<Canvas>();
            c.smallHud.Canvas.renderMode = RenderMode.WorldSpace;

            // The plain pointer: a sphere at the controller and a cylinder along the laser.
            c.pointer = new GameObject("Pointer");
            c.pointer.transform.SetParent(go.transform, false);
            var sphere = new GameObject("Sphere");
            sphere.transform.SetParent(c.pointer.transform, false);
            sphere.transform.localScale = Vector3.one * 0.02f;
            sphere.AddComponent<MeshRenderer>();
            c.cylinder = new GameObject("Cylinder");
            c.cylinder.transform.SetParent(c.pointer.transform, false);
            c.cylinder.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            c.cylinder.AddComponent<MeshRenderer>();
            StaticLogger.LogInfo("[VR hands] " + (c.Left ? "Left" : "Right") + " controller found: " + InputDevices.GetDeviceAtXRNode(node).name + ".");
            return c;
        }

        internal void SetHand(Hand built)
        {
            hand = built;
            if (hand) hand.transform.SetParent(transform, false);
        }

        internal void SetMirror(GameObject copy)
        {
            mirror = copy;
            mirror.transform.SetParent(transform, false);
            Vector3 s = mirror.transform.localScale;
            mirror.transform.localScale = new Vector3(-s.x, s.y, s.z);
        }

        internal void ClearHand()
        {
            if (hand) Destroy(hand.gameObject);
            if (mirror) Destroy(mirror);
            hand = null;
            mirror = null;
        }

        // Called once a frame by MotionControls: the pose, the body's hand and muzzle, the pointer.
        internal void Follow(CharacterBody body)
        {
            InputDevice device = InputDevices.GetDeviceAtXRNode(xrNode);
            CameraRigController rig = Utils.localCameraRig;
            Transform space = TrackingSpace(rig);
            if (transform.parent != space) transform.SetParent(space, false);
            if (device.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 p)) transform.localPosition = p;
            if (device.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion r)) transform.localRotation = r;

            if (body)
            {
                string name = MotionControls.FormName(body);
                if (!hand) SetHand(RuntimeHands.TryBuildHand(this, name, body.modelLocator ? body.modelLocator.modelTransform : null, HiddenForm(body)));
                if (aimName != name) BindAim(name);
                muzzle.transform.localRotation = aimBase * Quaternion.Euler(aimX.Value, aimY.Value, aimZ.Value);
            }
            // The pointer with no hand; its ray reaches the laser's hit while the laser is on this hand.
            bool laser = GazeSelect.LaserActive && GazeSelect.LaserLeft == Left && (!hand || hand.useRay);
            bool showPointer = (!hand && !mirror) || laser;
            if (pointer.activeSelf != showPointer) pointer.SetActive(showPointer);
            float length = laser ? GazeSelect.LaserHitDistance : 0.1f;
            pointer.transform.SetPositionAndRotation(uiRay.origin, Quaternion.LookRotation(uiRay.direction));
            cylinder.transform.localScale = new Vector3(0.005f, length / 2f, 0.005f);
            cylinder.transform.localPosition = new Vector3(0f, 0f, length / 2f);
        }

        /// <summary>What the scene camera moves in: its parent, else the rig; null without a rig.</summary>
        internal static Transform TrackingSpace(CameraRigController rig) =>
            rig && rig.sceneCam ? (rig.sceneCam.transform.parent ? rig.sceneCam.transform.parent : rig.transform) : null;

        // The form the body does not show (the Acolyte's other form).
        private static Transform HiddenForm(CharacterBody body)
        {
            AcolyteBodySwapController swap = body.GetComponent<AcolyteBodySwapController>();
            if (!swap || !swap.reaperModel || !swap.acolyteModel) return null;
            return (swap.isReaperForm ? swap.acolyteModel : swap.reaperModel).transform;
        }

        private void BindAim(string name)
        {
            aimName = name;
            aimBase = RuntimeHands.BakedRotation(name + "_AimRotBase");
            aimX = ModConfig.BindRuntimeHand(name, "AimRotX", 0f, "Aim rotation (degrees) around X, after AimRotBase. Live while playing.");
            aimY = ModConfig.BindRuntimeHand(name, "AimRotY", 0f, "Aim rotation (degrees) around Y, after AimRotBase. Live while playing.");
            aimZ = ModConfig.BindRuntimeHand(name, "AimRotZ", 0f, "Aim rotation (degrees) around Z, after AimRotBase. Live while playing.");
            ModConfig.FlushIfDirty();
        }
    }

    // A built hand under its controller.
    internal class Hand : MonoBehaviour
    {
        internal bool useRay = true;
    }
}
