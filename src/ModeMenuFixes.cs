/*
 * Polls the game's update hook about twice a second. It finds the mode-selection controllers, or,
 * in a listed mode scene, a replacement controller found by type name, and waits until UIFixes
 * reports a UI camera. It then moves those screens and any other clickable screen-space root
 * canvases in the same scene into world space through UIFixes. The scene-change handler resets the
 * per-scene state, so logging and diagnostic dumps start over for each scene. DumpMenuTree writes
 * one log entry describing canvases, selectables and input filters, using PathOf for hierarchy
 * paths.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VRMod
{
    // Converts the screen-space canvases of the game-mode selection screens (Eclipse, Simulacrum,
    // weekly run) to world space so they can be used in VR, and logs diagnostics about the menu tree.
    internal static class ModeMenuFixes
    {
        /// <summary>
        /// Seconds between scans, so the scene-wide FindObjectsOfType searches in Tick run at most
        /// about twice per unscaled second.
        /// </summary>
        private const float CheckInterval = 0.5f;
        /// <summary>
        /// Unscaled time before which Tick returns at once; the scene-change handler does not reset
        /// it.
        /// </summary>
        private static float nextCheck;
        /// <summary>
        /// Number of DumpMenuTree calls since the last scene change; Tick dumps first only at zero
        /// and later only while this is below three.
        /// </summary>
        private static int dumpsThisScene;
        /// <summary>
        /// Start time used for the one late dump, made more than 4 seconds after the scene change.
        /// </summary>
        private static float sceneLoadedAt;
        private static bool lateDumpDone;
        /// <summary>
        /// Instance IDs of canvases already logged, so each conversion is reported once per scene;
        /// cleared on scene change.
        /// </summary>
        private static readonly HashSet<int> loggedConversions = new HashSet<int>();
        /// <summary>
        /// Matched against the active scene name ignoring case, so "EclipseWorld" also counts.
        /// </summary>
        private static readonly HashSet<string> ModeSceneNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "eclipseworld", // Eclipse run select
            "infinitetowerworld", // Simulacrum (Infinite Tower)
            "weeklyrun", // weekly run menu
            "weeklyrunworld"
        };
        /// <summary>
        /// Compared with the simple type name using the default case-sensitive comparison.
        /// </summary>
        private static readonly HashSet<string> ReplacementControllerNames = new HashSet<string>
        {
            "ScavengerBingoMenuController" // weekly bingo
        };

        /// <summary>
        /// Each call subscribes both handlers again, so calling it twice would double the resets
        /// and the scans.
        /// </summary>
        internal static void Init()
        {
            SceneManager.activeSceneChanged += (oldScene, newScene) =>
            {
                dumpsThisScene = 0;
                lateDumpDone = false;
                sceneLoadedAt = Time.unscaledTime;
                loggedConversions.Clear();
            };
            RoR2Application.onUpdate += Tick;
        }

        /// <summary>
        /// Replacement controllers found by name return false here, so the first conversion loop
        /// skips them; they only affect the reported name and which scene the sweep uses.
        /// </summary>
        private static bool IsModeController(MonoBehaviour mb)
        {
            return mb is EclipseRunScreenController
                || mb is InfiniteTowerMenuController
                || mb is WeeklyRunScreenController;
        }

        private static void Tick()
        {
            // Throttle: with CheckInterval 0.5, a frame at t=10.2 runs a scan and frames before
            // t=10.7 return here.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + CheckInterval;

            // Any exception is logged and the scan is retried on the next interval.
            try
            {
                var controllers = new List<MonoBehaviour>();
                controllers.AddRange(Object.FindObjectsOfType<EclipseRunScreenController>());
                controllers.AddRange(Object.FindObjectsOfType<InfiniteTowerMenuController>());
                controllers.AddRange(Object.FindObjectsOfType<WeeklyRunScreenController>());

                // In a mode scene without one of the known controllers, look for a replacement controller by type name.
                var activeScene = SceneManager.GetActiveScene();
                bool modeScene = ModeSceneNames.Contains(activeScene.name);
                if (controllers.Count == 0 && modeScene)
                {
                    foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>())
                        if (mb && ReplacementControllerNames.Contains(mb.GetType().Name))
                            controllers.Add(mb);
                }
                // In a mode scene with no controller at all, Tick still goes on to dump and to
                // sweep the active scene.
                if (controllers.Count == 0 && !modeScene) return;

                // Used only in the first dump message, e.g. "scene 'weeklyrun'" when no controller
                // was found.
                string controllerName = controllers.Count > 0 ? controllers[0].GetType().Name : "scene '" + activeScene.name + "'";
                // Until this is true nothing is converted, but the first dump still runs so the
                // missing camera shows in the log.
                bool uiCamReady = UIFixes.GetUICamera();
                if (dumpsThisScene == 0)
                    DumpMenuTree("mode screen detected (" + controllerName + "), UI camera "
                        + (uiCamReady ? "ready" : "NOT ready yet"));
                if (!uiCamReady) return;

                bool converted = false;
                foreach (var mb in controllers)
                {
                    // Skips destroyed controllers and those matched only by name.
                    if (!mb || !IsModeController(mb)) continue;
                    // The controller's canvas may be a child canvas; in that case convert the root canvas.
                    // Skip a controller whose root canvas is already world space.
                    var ownCanvas = mb.GetComponent<Canvas>();
                    // Falls back to the nearest Canvas on a parent when the controller object has
                    // none.
                    if (!ownCanvas) ownCanvas = mb.GetComponentInParent<Canvas>();
                    if (!ownCanvas) continue;
                    var root = ownCanvas.rootCanvas ? ownCanvas.rootCanvas : ownCanvas;
                    // Already-converted screens are skipped here, so later scans leave them alone.
                    if (root.renderMode == RenderMode.WorldSpace) continue;

                    // Converts the controller's own object when it carries a Canvas; otherwise
                    // converts the root canvas object.
                    UIFixes.CanvasToWorldSpace(mb.GetComponent<Canvas>() ? mb.gameObject : root.gameObject,
                                               UIFixes.hdResolution, UIFixes.menuPosition, UIFixes.menuScale);
                    LogConversion(root, "mode screen " + mb.GetType().Name);
                    converted = true;
                }

                // Sweep the remaining screen-space root canvases in the same scene.
                var loc = controllers.Count > 0 ? controllers[0].gameObject.scene : activeScene;
                foreach (var canvas in Object.FindObjectsOfType<Canvas>())
                {
                    // Only root canvases that are not yet world space; nested canvases move with
                    // their root.
                    if (!canvas || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) continue;
                    if (canvas.gameObject.scene != loc) continue;
                    // The game's main canvas is never converted by this sweep.
                    if (RoR2Application.instance && canvas == RoR2Application.instance.mainCanvas) continue;
                    // Only convert canvases that actually carry clickable UI.
                    if (canvas.GetComponentInChildren<Selectable>(true) == null) continue;

                    UIFixes.CanvasToWorldSpace(canvas.gameObject, UIFixes.hdResolution, UIFixes.menuPosition, UIFixes.menuScale);
                    LogConversion(canvas, "extra screen-space canvas");
                    converted = true;
                }

                // A conversion this tick triggers a follow-up dump, so the log shows the state
                // after the move.
                if (converted && dumpsThisScene < 3)
                    DumpMenuTree("after world-space conversion");
                else if (dumpsThisScene < 3 && !lateDumpDone && Time.unscaledTime - sceneLoadedAt > 4f)
                {
                    lateDumpDone = true;
                    DumpMenuTree("4 s after the mode scene loaded");
                }
            }
            catch (Exception e)
            {
                VRMod.StaticLogger.LogError("[VR mode menu] " + e);
            }
        }

        /// <summary>
        /// HashSet.Add returns false for an ID already present, which stops repeat messages for the
        /// same canvas.
        /// </summary>
        private static void LogConversion(Canvas canvas, string why)
        {
            if (!canvas || !loggedConversions.Add(canvas.GetInstanceID())) return;
            // Reports renderMode as read after conversion, so it shows whether the change took
            // effect.
            VRMod.StaticLogger.LogInfo("[VR mode menu] Moved '" + PathOf(canvas.transform) + "' to world space (" + why + "); now " + canvas.renderMode + ".");
        }

        /// <summary>
        /// One-shot hierarchy diagnostic: every canvas, selectable, and filter with its enabled/interactable state.
        /// </summary>
        internal static void DumpMenuTree(string reason)
        {
            // Counted before the try, so a dump that throws still uses up one of the per-scene
            // dumps.
            dumpsThisScene++;
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("[VR menu dump] " + reason + " | active scene '" + SceneManager.GetActiveScene().name + "'");
                var uiCam = UIFixes.cachedUICam;
                // The culling mask is printed in hex, e.g. layers 0 and 5 give 0x21.
                sb.AppendLine("  UI camera: " + (uiCam ? "'" + uiCam.name + "' enabled=" + uiCam.isActiveAndEnabled + " cullingMask=0x" + uiCam.cullingMask.ToString("X") : "none")
                    + " | camera rig: " + (Utils.localCameraRig ? "'" + Utils.localCameraRig.name + "'" : "none"));

                // FindObjectsOfTypeAll also returns inactive objects and loaded assets; the scene
                // check below drops the assets.
                var canvases = Resources.FindObjectsOfTypeAll<Canvas>();
                sb.AppendLine("  Canvases:");
                foreach (var c in canvases)
                {
                    if (!c) continue;
                    if (!c.gameObject.scene.IsValid()) continue; // skip assets and prefabs that are not in a scene
                    int cLayer = c.gameObject.layer;
                    // Tests the layer's bit in the mask: layer 5 is bit 0x20, so a mask of 0x21
                    // includes it.
                    bool onCamMask = uiCam && (uiCam.cullingMask & (1 << cLayer)) != 0;
                    sb.AppendLine("    " + PathOf(c.transform) + " | scene=" + c.gameObject.scene.name
                        + " active=" + c.gameObject.activeInHierarchy + " enabled=" + c.enabled
                        + " root=" + c.isRootCanvas + " mode=" + c.renderMode
                        + " cam=" + (c.worldCamera ? c.worldCamera.name : "none")
                        + " overrideSorting=" + c.overrideSorting + " order=" + c.sortingOrder
                        + " layer=" + LayerMask.LayerToName(cLayer) + "(" + cLayer + ")"
                        + (uiCam ? (onCamMask ? " [in UI cam mask]" : " [NOT in UI cam mask]") : "")
                        + " pos=" + c.transform.position + " scale=" + c.transform.lossyScale);
                }

                var selectables = Resources.FindObjectsOfTypeAll<Selectable>();
                sb.AppendLine("  Selectables:");
                foreach (var s in selectables)
                {
                    if (!s) continue;
                    if (!s.gameObject.scene.IsValid()) continue;
                    var image = s.targetGraphic;
                    var parentCanvas = s.GetComponentInParent<Canvas>();
                    var group = s.GetComponentInParent<CanvasGroup>();
                    sb.AppendLine("    " + s.GetType().Name + " " + PathOf(s.transform)
                        + " | active=" + s.gameObject.activeInHierarchy
                        + " interactable=" + s.IsInteractable()
                        + " graphic=" + (image ? image.enabled + " a=" + image.color.a.ToString("0.00") : "none")
                        + " group=" + (group ? "a=" + group.alpha.ToString("0.00") : "none")
                        + " canvas=" + (parentCanvas ? parentCanvas.name + "/" + parentCanvas.rootCanvas.renderMode : "none"));
                }

                var filters = Resources.FindObjectsOfTypeAll<InputSourceFilter>();
                sb.AppendLine("  InputSourceFilters:");
                foreach (var f in filters)
                {
                    if (!f) continue;
                    if (!f.gameObject.scene.IsValid()) continue;
                    var objs = new System.Text.StringBuilder();
                    // A null list is written as an empty list, and null entries as "null".
                    if (f.objectsToFilter != null)
                        foreach (var o in f.objectsToFilter)
                            objs.Append(o ? o.name + "(" + (o.activeSelf ? "on" : "off") + ") " : "null ");
                    sb.AppendLine("    " + PathOf(f.transform) + " | required=" + f.requiredInputSource
                        + " eventSystem=" + (f.eventSystem ? f.eventSystem.name : "null") + " objects=" + objs);
                }

                VRMod.StaticLogger.LogInfo(sb.ToString());
            }
            catch (Exception e)
            {
                VRMod.StaticLogger.LogError("[VR menu dump] failed: " + e);
            }
        }

        /// <summary>
        /// Builds "Root/Panel/Button" by walking up the parents and prepending each name; a null
        /// transform gives "null".
        /// </summary>
        internal static string PathOf(Transform t)
        {
            if (!t) return "null";
            var s = new System.Text.StringBuilder(t.name);
            for (var p = t.parent; p; p = p.parent) s.Insert(0, p.name + "/");
            return s.ToString();
        }
    }
}
