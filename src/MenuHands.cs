using System;
using System.Collections;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.XR;

namespace VRMod
{
    // The Acolyte's Reaper-form hands for the menu scene. A hidden copy of the AcolyteBody
    // model, with the Reaper form shown and the Acolyte form hidden, serves as the source
    // the hands are built from.
    internal static class MenuHands
    {
        internal const string ConfigName = "MenuHands_AcolyteReaper";

        private static GameObject source;
        private static Transform hiddenForm;
        private static bool failed;
        private static float nextLog;
        private static int attempts;

        // Menu laser pose (degrees / metres, controller-local, right hand; the left one is
        // mirrored) - live while playing.
        private static BepInEx.Configuration.ConfigEntry<float> laserPosX;
        private static BepInEx.Configuration.ConfigEntry<float> laserPosY;
        private static BepInEx.Configuration.ConfigEntry<float> laserPosZ;
        private static BepInEx.Configuration.ConfigEntry<float> laserRotX;
        private static BepInEx.Configuration.ConfigEntry<float> laserRotY;
        private static BepInEx.Configuration.ConfigEntry<float> laserRotZ;

        private static Transform Source()
        {
            if (source)
                return source.transform;
            if (failed)
                return null;

            GameObject prefab = BodyCatalog.FindBodyPrefab("AcolyteBody");
            // No failed flag is set here, so the next call looks up the prefab again.
            if (!prefab)
                return null; // catalogs not built yet - try again next frame
            ModelLocator ml = prefab.GetComponent<ModelLocator>();
            AcolyteBodySwapController swap = prefab.GetComponent<AcolyteBodySwapController>();
            if (!ml || !ml.modelTransform || !swap
                || !swap.reaperModel || !swap.acolyteModel)
            {
                // failed is permanent for the session, and Source returns null from now on without
                // logging again.
                failed = true; // prefab without a model or the Reaper form - stop asking
                StaticLogger.LogWarning(string.Format(
                    "[VR menu hands] AcolyteBody prefab has no usable model / Reaper form "
                    + "(modelLocator={0}, model={1}, swap={2}) - menu hands stay hidden.",
                    (bool)ml, (bool)ml && (bool)ml.modelTransform, (bool)swap));
                return null;
            }
            // The paths are taken on the prefab because the copy's objects are new instances. Find
            // resolves them on the copy below.
            string reaperPath = PathFrom(ml.modelTransform, swap.reaperModel.transform);
            string hiddenPath = PathFrom(ml.modelTransform, swap.acolyteModel.transform);
            if (reaperPath == null || hiddenPath == null)
            {
                failed = true;
                StaticLogger.LogWarning("[VR menu hands] Reaper / Acolyte form objects are not inside the"
                    + " model - menu hands stay hidden.");
                return null;
            }

            // The copy is parked far below the scene, kept across scene loads and put on the
            // noDraw layer, so it is never drawn itself.
            source = UnityEngine.Object.Instantiate(ml.modelTransform.gameObject,
                new Vector3(0f, -5000f, 0f), Quaternion.identity);
            source.name = "VRMenuHandsSource (Acolyte Reaper)";
            UnityEngine.Object.DontDestroyOnLoad(source);
            Utils.SetLayerRecursive(source, LayerIndex.noDraw.intVal);
            foreach (AimAnimator aim in source.GetComponentsInChildren<AimAnimator>(true))
                aim.enabled = false;

            // Show the Reaper form, hide the Acolyte form.
            Transform reaperTransform = source.transform.Find(reaperPath);
            hiddenForm = source.transform.Find(hiddenPath);
            if (reaperTransform)
                reaperTransform.gameObject.SetActive(true);
            if (hiddenForm)
                hiddenForm.gameObject.SetActive(false);

            // Load the default skin onto the copy; the load is a coroutine.
            ModelSkinController skins = source.GetComponent<ModelSkinController>();
            if (skins && skins.skins != null && skins.skins.Length > 0)
            {
                try
                {
                    // The coroutine runs on the copy's own component, so it stops if the copy is
                    // destroyed.
                    skins.StartCoroutine(ApplyThenFix(skins, reaperTransform));
                    StaticLogger.LogInfo("[VR menu hands] Loading default skin '" + (skins.skins[0]
                        ? skins.skins[0].name : "?") + "' onto the model copy.");
                }
                catch (Exception e)
                {
                    StaticLogger.LogWarning("[VR menu hands] Starting the skin load on the model"
                        + " copy failed: " + e.Message);
                }
            }
            else
            {
                StaticLogger.LogWarning("[VR menu hands] The model copy has no skins - menu hands"
                    + " will use the pointer.");
            }

            StaticLogger.LogInfo("[VR menu hands] Acolyte model copy created ('" + ml.modelTransform.name
                + "', Reaper form '" + reaperPath + "', hidden '" + hiddenPath + "').");
            return source.transform;
        }

        // Applies the default skin to the copy, then re-syncs the active form and the layer.
        private static IEnumerator ApplyThenFix(ModelSkinController skins, Transform reaper)
        {
            // ApplySkinAsync is resolved by reflection so a signature change degrades
            // instead of failing the compile.
            IEnumerator inner = null;
            try
            {
                MethodInfo apply = typeof(ModelSkinController).GetMethod("ApplySkinAsync",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                ParameterInfo[] ps = apply?.GetParameters();
                // Anything other than two parameters leaves inner null, so the hands fall back to
                // the pointer.
                if (ps != null && ps.Length == 2)
                    inner = apply.Invoke(skins, new object[] { 0, Enum.ToObject(ps[1].ParameterType, 2) }) as IEnumerator;
            }
            catch (Exception e)
            {
                StaticLogger.LogWarning("[VR menu hands] ApplySkinAsync call failed: " + e.Message);
            }
            if (inner == null)
            {
                StaticLogger.LogWarning("[VR menu hands] ApplySkinAsync not available - menu hands"
                    + " will use the pointer.");
                yield break;
            }
            yield return inner;
            // The load can span several frames, and the copy may be gone by the time it ends.
            if (!source)
                yield break;
            if (reaper)
                reaper.gameObject.SetActive(true);
            if (hiddenForm)
                hiddenForm.gameObject.SetActive(false);
            Utils.SetLayerRecursive(source, LayerIndex.noDraw.intVal);
            StaticLogger.LogInfo("[VR menu hands] Default skin loaded onto the model copy.");
        }

        // A plain copy of the right hand for the left controller, stripped of every behaviour.
        internal static GameObject MirrorCopy(Hand right)
        {
            GameObject left = UnityEngine.Object.Instantiate(right.gameObject);
            left.name = "VRMenuHand (left mirror)";
            // DestroyImmediate removes the behaviours before the copy is returned, so none of them
            // gets an Update on it.
            foreach (MonoBehaviour mb in left.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(mb);
            return left;
        }

        private static void BindLaser()
        {
            // Binds once. laserPosX doubles as the "already bound" flag.
            if (laserPosX != null)
                return;
            laserPosX = ModConfig.BindRuntimeHand(ConfigName, "LaserPosX", 0f,
                "Menu laser start point, metres along X (right). Frame = the controller (X right, Y up, Z forward); the left hand mirrors it. Live while playing.");
            laserPosY = ModConfig.BindRuntimeHand(ConfigName, "LaserPosY", 0f,
                "Menu laser start point, metres along Y (up). Frame = the controller (X right, Y up, Z forward); the left hand mirrors it. Live while playing.");
            laserPosZ = ModConfig.BindRuntimeHand(ConfigName, "LaserPosZ", 0f,
                "Menu laser start point, metres along Z (forward). Frame = the controller (X right, Y up, Z forward); the left hand mirrors it. Live while playing.");
            laserRotX = ModConfig.BindRuntimeHand(ConfigName, "LaserRotX", 0f,
                "Menu laser rotation (degrees) around X: negative = aim higher. Frame = the controller (X right, Y up, Z forward); the left hand mirrors it. Live while playing.");
            laserRotY = ModConfig.BindRuntimeHand(ConfigName, "LaserRotY", 0f,
                "Menu laser rotation (degrees) around Y: positive = aim further right. Frame = the controller (X right, Y up, Z forward); the left hand mirrors it. Live while playing.");
            laserRotZ = ModConfig.BindRuntimeHand(ConfigName, "LaserRotZ", 0f,
                "Menu laser rotation (degrees) around Z (roll; only matters with an X/Y offset). Frame = the controller (X right, Y up, Z forward); the left hand mirrors it. Live while playing.");
            ModConfig.FlushIfDirty();
        }

        internal static Vector3 LaserPos(bool left)
        {
            BindLaser();
            // Only X is mirrored. Example: LaserPosX 0.02 gives 0.02 for the right hand and -0.02
            // for the left.
            return new Vector3(left ? -laserPosX.Value : laserPosX.Value, laserPosY.Value, laserPosZ.Value);
        }

        // Laser rotation from the config; mirrored for the left hand.
        internal static Quaternion LaserRot(bool left)
        {
            BindLaser();
            Quaternion q = Quaternion.Euler(laserRotX.Value, laserRotY.Value, laserRotZ.Value);
            // Negating y and z mirrors the rotation across the controller's X axis, matching the
            // negated X in LaserPos. Example: LaserRotY 10 aims the right laser 10° right and the
            // left laser 10° left, while LaserRotX is unchanged.
            return left ? new Quaternion(q.x, -q.y, -q.z, q.w) : q;
        }

        // Hierarchy path from root down to t ("" for the root itself, null when it
        // is not below it).
        private static string PathFrom(Transform root, Transform t)
        {
            if (t == root)
                return "";
            string path = t.name;
            // Example: for t at root/B/C the walk returns "B/C". If it reaches the top of the
            // hierarchy without meeting root, it returns null.
            for (Transform p = t.parent; p; p = p.parent)
            {
                if (p == root)
                    return path;
                path = p.name + "/" + path;
            }
            return null;
        }

        // Builds a menu hand from the source copy and marks it as a menu hand.
        // After 60 failed attempts the pointer is used instead.
        internal static Hand TryBuild(HandController controller)
        {
            Transform src = Source();
            if (!src)
                return null;
            if (attempts >= 60)
                return null;

            Hand hand = RuntimeHands.TryBuildHand(controller, ConfigName, src, hiddenForm);
            if (!hand)
            {
                // The 60th failure logs once; from then on the method returns null. The counter is
                // static, so both hands share the 60 attempts, and it only counts once the source
                // exists.
                if (++attempts == 60)
                    StaticLogger.LogWarning("[VR menu hands] Reaper hand could not be baked after 60"
                        + " tries - using the sphere/cylinder pointer.");
                // Logs at most once per 10 s of unscaled time, so the log is still throttled while
                // the game is paused.
                if (Time.unscaledTime >= nextLog)
                {
                    nextLog = Time.unscaledTime + 10f;
                    StaticLogger.LogInfo("[VR menu hands] Reaper hand not baked yet - retrying.");
                }
                return null;
            }

            RuntimeHandAligner aligner = hand.GetComponentInChildren<RuntimeHandAligner>(true);
            if (aligner)
                aligner.menuHand = true;
            hand.useRay = false;

            StaticLogger.LogInfo(string.Format(
                "[VR menu hands] {0} Reaper hand built ({1} renderer(s)).",
                controller.xrNode == XRNode.LeftHand ? "Left" : "Right",
                hand.GetComponentsInChildren<MeshRenderer>(true).Length));
            return hand;
        }
    }

    // A copy of the scene camera with only the menu hands' layer in its culling mask,
    // drawn after the UI camera. It renders only while it was requested in the last frame.
    internal static class MenuHandsCamera
    {
        private static Camera cam;
        private static Camera attachedTo;
        private static bool hooked;
        /// <summary>
        /// Starts far enough back that the camera stays off until the first request.
        /// </summary>
        private static int lastWanted = -10;
        private static bool layerChosen;
        private static int layer = -1;

        private static void LateCheck()
        {
            // Enabled only when Ensure ran this frame or the one before. Example: Ensure at frame
            // 100 keeps the camera on through frame 101 and turns it off at frame 102. It is
            // toggled only on a mismatch.
            if (cam && (Time.frameCount - lastWanted <= 1) != cam.enabled)
                cam.enabled = !cam.enabled;
        }

        // The first free layer from 31 down to 1: not drawn by the scene or UI camera, without
        // renderers, and not the noDraw layer. Logs the layer usage.
        private static void ChooseLayer(Camera scene, Camera ui)
        {
            // The layer is chosen once per session. Later scenes do not re-run the check, even
            // when no layer was found.
            layerChosen = true;
            layer = -1;
            bool[] used = new bool[32];
            // FindObjectsOfType returns only active objects, so renderers that are inactive now do
            // not mark their layer.
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                used[r.gameObject.layer] = true;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Scans from the top down, so the highest free layer wins. Layer 0 is never picked.
            for (int i = 31; i >= 1; i--)
            {
                int bit = 1 << i;
                bool inScene = (scene.cullingMask & bit) != 0;
                bool inUi = (ui.cullingMask & bit) != 0;
                sb.Append(" " + i + ":" + LayerMask.LayerToName(i)
                    + (inScene ? "S" : "") + (inUi ? "U" : "") + (used[i] ? "R" : ""));
                if (layer < 0 && !inScene && !inUi && !used[i] && i != LayerIndex.noDraw.intVal)
                    layer = i;
            }
            StaticLogger.LogInfo("[VR menu hands] Layers (S=scene cam draws, U=UI cam draws, R=has renderers):" + sb);
            StaticLogger.LogInfo(layer >= 0
                ? "[VR menu hands] Menu hands layer " + layer + " ('" + LayerMask.LayerToName(layer) + "')."
                : "[VR menu hands] No free layer - menu hands stay on the default layer (no hands camera).");
        }

        // The hands' layer; 0 (default) while no free layer has been found.
        internal static int HandLayer => layer < 0 ? 0 : layer;

        internal static int Layer => layer;

        internal static void Ensure()
        {
            CameraRigController rig = Utils.localCameraRig;
            Camera scene = rig ? rig.sceneCam : null;
            Camera ui = rig ? rig.uiCam : null;
            if (!scene || !ui)
                return;
            lastWanted = Time.frameCount;
            if (!hooked)
            {
                hooked = true;
                RoR2Application.onLateUpdate += LateCheck;
            }
            if (!layerChosen)
                ChooseLayer(scene, ui);
            // With no free layer no camera is made, and HandLayer keeps the hands on layer 0.
            if (layer < 0)
                return;
            int mask = 1 << layer;
            if (cam && attachedTo == scene)
            {
                // Depth is re-applied on every request so the hands stay after the UI camera if
                // its depth changes.
                cam.depth = ui.depth + 1f;
                return; // every later request
            }

            // The rig's scene camera changed, so the old hands camera is replaced.
            if (cam)
                UnityEngine.Object.Destroy(cam.gameObject);
            GameObject go = new GameObject("VRMod MenuHandsCamera");
            go.transform.SetParent(scene.transform, false);
            cam = go.AddComponent<Camera>();
            cam.CopyFrom(scene);
            // CopyFrom also copies the scene camera's transform, so the local pose is reset to sit
            // exactly on the parent.
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            cam.cullingMask = mask;
            // Clears only depth, so the hands are drawn over the image the earlier cameras
            // produced.
            cam.clearFlags = CameraClearFlags.Depth;
            // Drawn after the UI camera.
            cam.depth = ui.depth + 1f;
            cam.stereoTargetEye = scene.stereoTargetEye;
            attachedTo = scene;
            StaticLogger.LogInfo(string.Format(
                "[VR menu hands] Hands camera added (scene depth {0}, UI depth {1}, hands depth {2}, path {3}).",
                scene.depth, ui.depth, cam.depth, cam.actualRenderingPath));
        }
    }

    // Tracks open picker panels: a marker component on each panel counts its
    // OnEnable/OnDisable.
    internal class MenuPickerTracker : MonoBehaviour
    {
        private static int open;

        internal static bool AnyOpen => open > 0;

        internal static void Init()
        {
            On.RoR2.UI.PickupPickerPanel.Awake += (orig, self) =>
            {
                // The original Awake runs first, so the marker is added to a fully set-up panel.
                orig(self);
                Mark(self);
            };
            On.RoR2.DroneScrapperPickerPanel.Awake += (orig, self) =>
            {
                orig(self);
                Mark(self);
            };
            On.RoR2.UI.RemoteOperationDronePickerPanel.Awake += (orig, self) =>
            {
                orig(self);
                Mark(self);
            };
        }

        private static void Mark(Component c)
        {
            // At most one marker per panel, so a panel is never counted twice.
            if (c && !c.GetComponent<MenuPickerTracker>())
                c.gameObject.AddComponent<MenuPickerTracker>();
        }

        /// <summary>
        /// AddComponent on an active panel calls OnEnable at once, so a panel that is already open
        /// counts immediately.
        /// </summary>
        private void OnEnable() => open++;

        /// <summary>
        /// Clamped so the count never drops below zero.
        /// </summary>
        private void OnDisable() => open = Mathf.Max(0, open - 1);
    }
}
