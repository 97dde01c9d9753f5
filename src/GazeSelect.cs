/*
 * Drives menu selection in VR by casting a ray each frame, from the headset or from one hand while
 * LaserActive holds, against world-space selectables, and pushing the nearest hit into the local
 * user's MPEventSystem. LateUpdate runs Tick, which serves the on-screen keyboard, the scoreboard,
 * the run report and the wrist panel icon tooltips before choosing a selectable, then hands press
 * handling to HandleAPress; Tick's results drive ShowDot and ShowText. Init must run once: it
 * installs hooks that keep the gaze selection from being dropped or scrolled away, records picker
 * button contents and rule clicks, and registers EdgeScroll. Static fields such as gazeSelected,
 * lastRay, focusDist and hovered carry state between these steps, so their order within a frame
 * matters.
 */
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.XR;

namespace VRMod
{
    /// <summary>
    /// Gaze-based UI selection for the VR headset, or laser selection from a hand while a menu is open
    /// and gaze selection is off.
    ///
    /// - Pressing a trigger on the other controller while the laser is active moves the laser to that
    ///   hand; the press that moved it is swallowed until released.
    /// - Selection hit-tests the pointer ray against each selectable's rect (inside its masks) and
    ///   keeps the current one while the ray stays near it.
    /// - Item/equipment icons (scoreboard, run report and the wrist panel) get a focus text with the
    ///   name and description; pickup and drone picker buttons show their pickup or drone.
    /// - Looking near the top or bottom edge of a vertical scroll list scrolls it.
    /// </summary>
    internal partial class GazeSelect : MonoBehaviour
    {
        /// <summary>
        /// Unscaled times after which the wrist, scoreboard and report icon caches are rebuilt;
        /// IconUnderGaze pushes each 0.3 s ahead on refresh.
        /// </summary>
        private static float wristRefresh;
        private static float scoreboardRefresh;
        private static float reportRefresh;
        /// <summary>
        /// Throttles the FindObjectOfType search for the run report panel to one search every 0.5
        /// s; the result is cached in report.
        /// </summary>
        private static float reportLookup;
        private static GameEndReportPanelController report;
        /// <summary>
        /// One-shot flags so each of these log lines is written at most once per session.
        /// </summary>
        private static bool loggedReport;
        private static bool loggedFirst;
        private static bool loggedScoreboard;
        private static bool loggedWrist;
        /// <summary>
        /// Fraction of the kept widget's width and height added on each side when testing whether
        /// the ray still stays near it.
        /// </summary>
        private const float StickyMargin = 0.15f;
        /// <summary>
        /// Minimum seconds between two gaze-driven selection changes; faster changes keep the
        /// current selection.
        /// </summary>
        private const float MinChangeInterval = 0.12f;
        private static int changes;
        private static float nextChangeReport;
        /// <summary>
        /// The object this class last selected; a selection equal to it is treated as the gaze's
        /// own, so others' selections are left alone.
        /// </summary>
        private static GameObject gazeSelected;
        /// <summary>
        /// Dot and focus text objects are built lazily and rebuilt when the camera they hang from
        /// changes.
        /// </summary>
        private GameObject dot;
        private GameObject textRoot;
        private TextMeshProUGUI text;
        /// <summary>
        /// Unscaled time of the next sweep that removes destroyed keys from the button caches.
        /// </summary>
        private float nextCachePrune;
        /// <summary>
        /// Set only around SetSelectedGameObject calls made here, and cleared in a finally block
        /// even if the call throws.
        /// </summary>
        private static bool settingByGaze;
        private static int foreignLogs;
        /// <summary>
        /// What the laser pointed at, stamped with laserPointedFrame so LaserOnSelection can ignore
        /// a stale value.
        /// </summary>
        private static GameObject laserPointed;
        /// <summary>
        /// Trigger states from the previous frame, used to detect the rising edge that moves the
        /// laser to the other hand.
        /// </summary>
        private static bool prevTrigL;
        private static bool prevTrigR;
        /// <summary>
        /// Set when a trigger press moved the laser; keeps LaserTriggerHeld false until that
        /// trigger is released.
        /// </summary>
        private static bool swallowUntilRelease;
        private static bool trigLatchL;
        private static bool trigLatchR;
        /// <summary>
        /// A state from the previous frame, used by HandleAPress to act only on the frame the press
        /// begins.
        /// </summary>
        private static bool prevA;
        private static bool prevT;
        /// <summary>
        /// A rule choice and a two-choice carousel recorded on a press, checked two frames later to
        /// see whether the game's own click changed them.
        /// </summary>
        private static RuleChoiceController pendingRule;
        private static CarouselController pendingCar;
        private static int pendingCarIndex, pendingCarFrame, pendingRuleFrame;
        private static int pendingAfter;
        private static GameObject pendingSel;
        private static int lobbyDiagCount;
        /// <summary>
        /// Camera from the latest Tick, kept for EdgeScroll, which runs from the application update
        /// rather than LateUpdate.
        /// </summary>
        private static UnityEngine.Camera lastCam;
        /// <summary>
        /// EdgeZone is the fraction of the viewport height at each end that triggers scrolling;
        /// EdgeSpeed scales its speed.
        /// </summary>
        private const float EdgeZone = 0.15f;
        private const float EdgeSpeed = 0.8f;
        /// <summary>
        /// Nearest rule button under the ray that the game won't select, with its
        /// RuleChoiceController; rebuilt every Tick.
        /// </summary>
        private static RuleChoiceController ruleUnderGaze;
        private static MPButton ruleButtonUnderGaze;

        /// <summary>
        /// Rule button currently sent pointer-enter by the gaze; it receives pointer-exit once the
        /// gaze leaves it.
        /// </summary>
        private static MPButton hovered;
        /// <summary>
        /// True only while Tick sends its own pointer-exit, so the OnPointerExit hook lets that one
        /// through.
        /// </summary>
        private static bool gazeExiting;
        /// <summary>
        /// Ray of the latest selection pass, reused by LaserHitPoint and by the distance checks in
        /// HandleAPress.
        /// </summary>
        private static UnityEngine.Ray lastRay;
        private static float lastEdgeLog;
        private static UnityEngine.UI.ScrollRect lastEdgeRect;

        private static bool prevAForRay;

        private static float edgeScrollingUntil;
        private static int scrollLogs;
        private static bool inEdgeScroll;
        /// <summary>
        /// Unscaled time until which StickActive reports the sticks as in use.
        /// </summary>
        private static float stickUntil;
        private static Sprite dotSprite;

        /// <summary>
        /// Kind per selectable, cached only for world-space roots; destroyed keys are swept every
        /// 10 s in LateUpdate.
        /// </summary>
        private static readonly Dictionary<Selectable, Kind> kinds = new Dictionary<Selectable, Kind>();
        /// <summary>
        /// Picker and drone scrapper buttons mapped to what they offer, filled by the
        /// SetPickupOptions hooks and read by TextFor.
        /// </summary>
        private static readonly Dictionary<MPButton, PickupIndex> pickerButtons = new Dictionary<MPButton, PickupIndex>();
        /// <summary>
        /// Tooltip providers of item and equipment icons, one cache per panel, rebuilt by
        /// IconUnderGaze.
        /// </summary>
        private static readonly List<TooltipProvider> scoreboardIcons = new List<TooltipProvider>();
        private static readonly Dictionary<MPButton, DroneIndex> droneButtons = new Dictionary<MPButton, DroneIndex>();
        private static readonly List<TooltipProvider> wristIcons = new List<TooltipProvider>();
        private static readonly List<TooltipProvider> reportIcons = new List<TooltipProvider>();
        /// <summary>
        /// Starts 10 s in the past so the first selection change is never held back by
        /// MinChangeInterval.
        /// </summary>
        private static float lastChange = -10f;
        /// <summary>
        /// Distance along the ray to the panel plane last hit, in world units; PlaneDepth clamps it
        /// to 0.25–30.
        /// </summary>
        private static float focusDist = 1.5f;
        /// <summary>
        /// Up to six distinct names of selections made by the gaze.
        /// </summary>
        private static readonly List<string> changeLog = new List<string>();
        /// <summary>
        /// Starts far in the past so LaserOnSelection is false until Tick has run with the laser
        /// active.
        /// </summary>
        private static int laserPointedFrame = -10;
        /// <summary>
        /// Frame in which UpdateLaserHand last ran; -1 lets the first call through.
        /// </summary>
        private static int laserHandFrame = -1;
        private static int lastRuleClickFrame = -10;
        /// <summary>
        /// A negative value means not yet set; the first HandleAPress sets it 600 s ahead.
        /// </summary>
        private static float lobbyDiagUntil = -1f;
        /// <summary>
        /// Distance to ruleUnderGaze along the ray; float.MaxValue when no such rule button is hit.
        /// </summary>
        private static float ruleDist = float.MaxValue;
        private static float lastEdgeAfter = -1f;

        /// <summary>
        /// Skip selectables are ignored, Menu ones count only while a menu is open, Picker ones
        /// always count.
        /// </summary>
        private enum Kind : byte {
            Skip = 0,
            Menu = 1,
            Picker = 2,
        }

        /// <summary>The hand laser drives selection: gaze selection is off, a menu, picker or the keyboard is
        /// open and the hands are ready</summary>
        internal static bool LaserActive {
            get {
                // All of these must hold: gaze selection off in the config, the game loaded and
                // the intro not loaded.
                if (!ModConfig.GazeSelection.Value && RoR2Application.loadFinished && !HandController.IntroLoaded) {
                    // Some menu, picker or the keyboard must also be open; then the hands must be
                    // ready too.
                    if (Utils.isUsingUI || MenuPickerTracker.AnyOpen || VRKeyboard.IsOpen)
                        return MotionControls.HandsReady;
                }
                return false;
            }
        }

        /// <summary>
        /// Selection runs in both modes; most hooks in Init test this rather than the config alone.
        /// </summary>
        internal static bool SelectOn => ModConfig.GazeSelection.Value || LaserActive;

        /// <summary>
        /// Example: with focusDist at 2, this is the point 2 units along the last pointer ray.
        /// </summary>
        internal static Vector3 LaserHitPoint => lastRay.GetPoint(focusDist);

        internal static float LaserHitDistance => focusDist;

        /// <summary>True while the laser points at the selection the event system currently holds</summary>
        internal static bool LaserOnSelection {
            get {
                // Only a value stamped within the last two frames counts, so a laser that stopped
                // updating reports nothing.
                if (!LaserActive || !laserPointed || Time.frameCount - laserPointedFrame > 2) return false;
                var es = LocalUserManager.GetFirstLocalUser()?.eventSystem;
                return es && es.currentSelectedGameObject == laserPointed;
            }
        }

        /// <summary>
        /// Gaze mode looks straight out of the UI camera; laser mode uses the uiRay of whichever
        /// hand holds the laser.
        /// </summary>
        private static UnityEngine.Ray PointerRay(UnityEngine.Camera cam) {
            if (!LaserActive) return new UnityEngine.Ray(cam.transform.position, cam.transform.forward);
            return MotionControls.GetHandBySide(LaserLeft).uiRay;
        }

        internal static bool LaserLeft { get; private set; }

        internal static bool LaserTriggerHeld { get; private set; }

        /// <summary>Once per frame: a trigger press on the other hand moves the laser there</summary>
        internal static void UpdateLaserHand() {
            // Runs at most once per frame, because both ClickHeld and outside callers may invoke
            // it and a second run would erase the edge.
            if (laserHandFrame == Time.frameCount) return;
            laserHandFrame = Time.frameCount;
            bool left = TriggerDown(XRNode.LeftHand);
            bool right = TriggerDown(XRNode.RightHand);
            // While inactive, states are still tracked so a trigger already held when the laser
            // turns on is not read as a new press.
            if (!LaserActive) {
                prevTrigL = left;
                prevTrigR = right;
                LaserTriggerHeld = false;
                swallowUntilRelease = false;
                return;
            }
            // Only a rising edge on the hand not holding the laser moves it; pressing the laser
            // hand's own trigger never switches.
            if (left && !prevTrigL && !LaserLeft) {
                LaserLeft = true;
                swallowUntilRelease = true;
                StaticLogger.LogInfo("[VR menu hands] Laser moved to the LEFT hand.");
            } else if (right && !prevTrigR && LaserLeft) {
                LaserLeft = false;
                swallowUntilRelease = true;
                StaticLogger.LogInfo("[VR menu hands] Laser moved to the RIGHT hand.");
            }
            prevTrigL = left;
            prevTrigR = right;
            // Example: the left trigger moves the laser left and sets the swallow flag, so
            // LaserTriggerHeld stays false until it is released and pressed again.
            bool held = LaserLeft ? left : right;
            if (!held) swallowUntilRelease = false;
            LaserTriggerHeld = held && !swallowUntilRelease;
        }

        /// <summary>Right-hand A, or the laser hand's trigger while the laser is active</summary>
        private static bool ClickHeld() {
            // Right-hand A counts on either side; the laser trigger is consulted only when A is
            // not held and the laser is active.
            var dev = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            bool held = dev.isValid && dev.TryGetFeatureValue(CommonUsages.primaryButton, out bool a) && a;
            if (!held && LaserActive) {
                UpdateLaserHand();
                held = LaserTriggerHeld;
            }
            return held;
        }

        internal static void Init() {
            // Our selection must stick: the game would otherwise drop it when the
            // virtual cursor moves off the widget.
            On.RoR2.UI.HGButton.OnPointerExit += (orig, self, ev) => {
                // The game's pointer-exit would drop the hovered rule button; it passes only for
                // other buttons or for Tick's own exit.
                if(hovered && self.gameObject == hovered.gameObject && !gazeExiting) return;
                orig(self, ev);
            };

            On.RoR2.UI.RuleChoiceController.OnClick += (orig, self) => {
                // Recorded so HandleAPress can tell whether the game's own click reached the rule
                // in the frames after a press.
                lastRuleClickFrame = Time.frameCount;
                orig(self);
            };

            // EdgeScroll runs on every application update, independent of this component's
            // LateUpdate.
            RoR2Application.onUpdate += EdgeScroll;

            // The game drops a selection the mouse is not over; keep the gazed one.
            On.RoR2.UI.MPEventSystem.ValidateCurrentSelectedGameobject += (orig, self) => {
                // When the current selection is the gaze's own and can be selected, it is restored
                // as the current button and the game's check is skipped.
                var current = self.currentSelectedGameObject;
                if (SelectOn && current && current == gazeSelected) {
                    var button = current.GetComponent<MPButton>();
                    if (button && button.CanBeSelected()) {
                        self.currentSelectedButton = button;
                        return;
                    }
                }
                orig(self);
            };

            On.RoR2.UI.PickupPickerPanel.SetPickupOptions += (orig, self, options) => {
                orig.Invoke(self, options);
                try {
                    // Button i is taken to show option i; the loop stops at the shorter of the two
                    // lists.
                    if(options == null || self.buttonAllocator == null) return;
                    var buttons = self.buttonAllocator.elements;
                    for(int i = 0; i < buttons.Count && i < options.Length; i++)
                        if(buttons[i]) pickerButtons[buttons[i]] = options[i].pickup.pickupIndex;
                } catch(Exception e) {
                    StaticLogger.LogWarning($"[VR gaze] picker map: {e.Message}");
                }
            };
            // Same mapping for the drone scrapper picker, from button to drone index.
            On.RoR2.DroneScrapperPickerPanel.SetPickupOptions += (orig, self, options) => {
                orig.Invoke(self, options);
                try {
                    if(options == null || self.buttonAllocator == null) return;
                    var buttons = self.buttonAllocator.elements;
                    for(int i = 0; i < buttons.Count && i < options.Length; i++)
                        if(buttons[i]) droneButtons[buttons[i]] = options[i].droneIndex;
                } catch(Exception e) {
                    StaticLogger.LogWarning($"[VR gaze] drone scrapper map: {e.Message}");
                }
            };

            // ScrollToSelection and HGScrollRectHelper.ScrollToShowMe would turn the page away under the
            // gaze on every selection change: suppressed while selection follows the gaze.
            On.RoR2.UI.ScrollToSelection.Update += (orig, self) => {
                // Both automatic scrolls are skipped for as long as SelectOn holds, in gaze and
                // laser mode alike.
                if(!SuppressScroll) orig(self);
            };
            On.RoR2.UI.HGScrollRectHelper.ScrollToShowMe += (orig, self, button) => {
                if(!SuppressScroll) orig(self, button);
            };

            // The host object survives scene loads and is hidden from the hierarchy and from
            // saving; its LateUpdate drives everything below.
            var go = new GameObject("VRMod GazeSelect");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<GazeSelect>();
        }

        void LateUpdate() {
            bool hover = false;
            UnityEngine.Camera cam = null;
            string title = null, body = null;
            // A failing Tick is logged; hover stays false and the dot and text are then hidden
            // this frame.
            try { hover = Tick(out cam, out title, out body); }
            catch (Exception e) { StaticLogger.LogWarning($"[VR gaze] {e.Message}"); }

            ShowDot(hover, cam);
            ShowText(hover ? title : null, hover ? body : null, cam);

            // Every 10 s, keys whose Unity objects were destroyed are collected first and then
            // removed, since a dictionary can't change while enumerated.
            if (Time.unscaledTime > nextCachePrune) {
                nextCachePrune = Time.unscaledTime + 10f;
                var dead = new List<Selectable>();
                foreach (var k in kinds.Keys)
                    if (!k) dead.Add(k);
                foreach (var k in dead) kinds.Remove(k);
                var deadButtons = new List<MPButton>();
                foreach (var k in pickerButtons.Keys)
                    if (!k) deadButtons.Add(k);
                foreach (var k in deadButtons) pickerButtons.Remove(k);
                var deadDroneButtons = new List<MPButton>();
                foreach (var k in droneButtons.Keys)
                    if (!k) deadDroneButtons.Add(k);
                foreach (var k in deadDroneButtons) droneButtons.Remove(k);
            }
        }

        private bool Tick(out UnityEngine.Camera cam, out string title, out string body) {
            cam = null; title = null; body = null;

            // Nothing is selected while a laser drag is in progress.
            bool selecting = SelectOn && !LaserDrag.Dragging;
            bool hints = ModConfig.ItemHints.Value;
            // Clearing gazeSelected also stops EdgeScroll and the stickiness rule from acting on
            // an old selection.
            if (!selecting) gazeSelected = null;
            if (!selecting && !hints) return false;

            var rig = Utils.localCameraRig;
            if (!rig || !rig.uiCam) return false;
            cam = rig.uiCam;
            lastCam = cam;
            var es = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            var ray = PointerRay(cam);

            // On-screen keyboard: all other selection is suppressed while it is open.
            if (selecting && VRKeyboard.IsOpen) {
                var dev = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
                prevA = dev.isValid && dev.TryGetFeatureValue(CommonUsages.primaryButton, out bool aK) && aK;
                prevAForRay = prevA;
                var hitRt = VRKeyboard.GazeAt(ray);
                if (hitRt) PlaneDepth(hitRt, ray);
                return true;
            }

            // Scoreboard and run report: only item/equipment icons get gaze text.
            var hud = LocalHud(rig);
            // While the scoreboard is shown, true is returned even with no icon under the ray, so
            // the dot stays visible and menu selection is skipped.
            if (hud && hud.scoreboardPanel && hud.scoreboardPanel.activeInHierarchy) {
                var tip = IconUnderGaze(scoreboardIcons, ref scoreboardRefresh, hud.scoreboardPanel.transform, ray);
                PlaneDepth(hud.scoreboardPanel.transform as RectTransform, ray);
                if (tip) {
                    title = Safe(() => tip.titleText);
                    body = Safe(() => tip.bodyText);
                    if (!loggedScoreboard) {
                        loggedScoreboard = true;
                        StaticLogger.LogInfo($"[VR gaze] Scoreboard: looking at '{title}'.");
                    }
                }
                return true;
            }
            if (Time.unscaledTime > reportLookup) {
                reportLookup = Time.unscaledTime + 0.5f;
                report = UnityEngine.Object.FindObjectOfType<GameEndReportPanelController>();
            }
            // The report returns only when an icon is hit; otherwise control falls through to
            // wrist hints and normal selection.
            if (report && report.isActiveAndEnabled) {
                var tip = IconUnderGaze(reportIcons, ref reportRefresh, report.transform, ray);
                if (tip) {
                    PlaneDepth(tip.transform as RectTransform, ray);
                    title = Safe(() => tip.titleText);
                    body = Safe(() => tip.bodyText);
                    if (!loggedReport) {
                        loggedReport = true;
                        StaticLogger.LogInfo($"[VR gaze] Run report: looking at '{title}'.");
                    }
                    return true;
                }
            }
            // Wrist panel: only while no menu is open.
            if (hints && !Utils.isUsingUI && UIFixes.WristInventory
                && UIFixes.WristInventory.gameObject.activeInHierarchy) {
                var tip = IconUnderGaze(wristIcons, ref wristRefresh, UIFixes.WristInventory, ray);
                if (tip) {
                    PlaneDepth(tip.transform as RectTransform, ray);
                    title = Safe(() => tip.titleText);
                    body = Safe(() => tip.bodyText);
                    if (!loggedWrist) {
                        loggedWrist = true;
                        StaticLogger.LogInfo($"[VR gaze] Wrist: looking at '{title}'.");
                    }
                    return true;
                }
            }

            // Below here only selection runs; hint-only mode has nothing more to do.
            if (!selecting) return false;
            if (!es) return false;

            bool menuOpen = Utils.isUsingUI;

            Selectable best = null;
            float bestDist = float.MaxValue, bestArea = float.MaxValue;
            bool anyHit = false;
            // Rule buttons the game won't let be selected are tracked separately, so A can vote them.
            ruleUnderGaze = null;
            ruleDist = float.MaxValue;
            lastRay = ray;
            ruleButtonUnderGaze = null;
            foreach (var s in Selectable.allSelectablesArray) {
                if (!s || !s.isActiveAndEnabled || !s.IsInteractable()) continue;
                var mp = s as MPButton;
                // MPButtons the game won't select are never candidates; if their parent holds a
                // RuleChoiceController, the nearest such hit is kept for voting.
                if (mp is not null && !mp.CanBeSelected()) {
                    if (mp.isActiveAndEnabled && mp.transform.parent) {
                        var rule = mp.transform.parent
                            .GetComponent<RoR2.UI.RuleChoiceController>();
                        if (rule != null && Hit(mp.transform as RectTransform, ray, out float d, out Vector3 hitPt)
                            && InsideMasks(mp.transform as RectTransform, hitPt) && d < ruleDist) {
                            ruleUnderGaze = rule; ruleDist = d; ruleButtonUnderGaze = mp;
                        }
                    }
                    continue;
                }
                if (s is Scrollbar) continue; // scrollbars take no hover cursor, so never select them
                switch (KindOf(s)) {
                    case Kind.Skip: continue;
                    case Kind.Menu: if (!menuOpen) continue; break; // HUD panel behind the menu
                }
                // Set before the hit test, so the returned value means some candidate exists, not
                // that one was hit; it shows the dot whenever a menu is up.
                anyHit = true;
                if (!Hit(s.transform as RectTransform, ray, out float dist, out Vector3 point)) continue;
                if (!InsideMasks(s.transform as RectTransform, point)) continue;
                // The rect's centre must also lie inside the masks, so a button scrolled half out
                // of view is not chosen.
                if (!InsideMasks(s.transform as RectTransform, (s.transform as RectTransform).TransformPoint((s.transform as RectTransform).rect.center))) continue;
                var r = (s.transform as RectTransform).rect;
                // Area in world units, so rects at different scales compare fairly.
                float area = r.width * r.height * s.transform.lossyScale.x * s.transform.lossyScale.y;
                // The nearest hit wins; within 0.01 units the smaller area wins. Example:
                // distances 1.500 and 1.505 with areas 4 and 1 pick the area-1 button.
                if (dist < bestDist - 0.01f || (Mathf.Abs(dist - bestDist) <= 0.01f && area < bestArea)) {
                    best = s;
                    bestDist = dist;
                    bestArea = area;
                }
            }

            // Laser pointing at empty space: release our own selection.
            if (LaserActive && !best && gazeSelected && es.currentSelectedGameObject
                && es.currentSelectedGameObject == gazeSelected) {
                settingByGaze = true;
                try { es.SetSelectedGameObject(null); }
                finally { settingByGaze = false; }
                gazeSelected = null;
            }
            var cur = es.currentSelectedGameObject;
            // Keeps the gaze's own current selection while the ray stays within StickyMargin (15% of
            // its width and height on each side) of it. A child of the current widget may still
            // take over.
            if (best && cur && cur != best.gameObject && cur == gazeSelected
                && !best.transform.IsChildOf(cur.transform)) {
                // The selection holds while the ray stays near the current widget.
                var kept = cur.GetComponent<Selectable>();
                var keptR = cur.transform as RectTransform;
                if (kept && kept.isActiveAndEnabled && kept.IsInteractable()
                    && HitWithMargin(keptR, ray, StickyMargin)) {
                    var kr = keptR.rect;
                    float keptArea = kr.width * kr.height * cur.transform.lossyScale.x * cur.transform.lossyScale.y;
                    if (bestArea >= keptArea * 0.5f) best = kept; // a small button in front doesn't steal
                }
            }
            // Within 0.12 s of the last change the current selection is kept; with nothing
            // selected the new candidate still goes through.
            if (best && cur != best.gameObject && Time.unscaledTime - lastChange < MinChangeInterval)
                best = cur ? cur.GetComponent<Selectable>() : best; // too fast: keep

            if (LaserActive) {
                laserPointed = best ? best.gameObject : null;
                laserPointedFrame = Time.frameCount;
            }

            // The selection is set only when it differs, so lastChange and the counters move only
            // on real changes.
            if (best && es.currentSelectedGameObject != best.gameObject) {
                gazeSelected = best.gameObject;
                settingByGaze = true;
                try { es.SetSelectedGameObject(best.gameObject); }
                finally { settingByGaze = false; }
                lastChange = Time.unscaledTime;
                changes++;
                if (changeLog.Count < 6 && !changeLog.Contains(best.name)) changeLog.Add(best.name);
                if (!loggedFirst) {
                    loggedFirst = true;
                    StaticLogger.LogInfo($"[VR gaze] Gaze selection active - first selection '{best.name}'.");
                }
            }

            // Rule buttons can't be selected, so they get pointer enter/exit from the gaze instead.
            var ruleBtn = ruleButtonUnderGaze && (!best || ruleDist <= DistOf(best, ray))
                ? ruleButtonUnderGaze : null;
            // Old and new hover are swapped once per change; gazeExiting lets the exit pass the
            // OnPointerExit hook.
            if (ruleBtn != hovered) {
                var ped = new PointerEventData(es);
                if (hovered) {
                    gazeExiting = true;
                    try { ExecuteEvents.Execute(hovered.gameObject, ped, ExecuteEvents.pointerExitHandler); }
                    finally { gazeExiting = false; }
                }
                if (ruleBtn) ExecuteEvents.Execute(ruleBtn.gameObject, ped, ExecuteEvents.pointerEnterHandler);
                hovered = ruleBtn;
            }
            // Hover is renewed every frame so the game's hover look stays on.
            if (hovered && hovered.TryGetComponent(out HGButton hovHg)) hovHg.SetHovering();

            if (best) {
                TextFor(best, out title, out body);
                PlaneDepth(best.transform as RectTransform, ray);
            }
            // Runs on every frame, even with no selectable, so pending carousel and rule checks
            // can finish.
            HandleAPress(es, best);
            return anyHit;
        }

        private static HUD LocalHud(CameraRigController rig) {
            // The HUD whose camera rig is the local one; null when none matches.
            foreach (var hud in HUD.readOnlyInstanceList)
                if (hud && hud.cameraRigController == rig) return hud;
            return null;
        }

        /// <summary>Nearest item/equipment icon tooltip under the ray; the icon list is refreshed every 0.3 s</summary>
        private static TooltipProvider IconUnderGaze(List<TooltipProvider> cache, ref float refreshAt, Transform root, UnityEngine.Ray ray) {
            // Inactive icons are left out when the list is rebuilt; between rebuilds each provider
            // is checked again for being alive and active.
            if (Time.unscaledTime > refreshAt) {
                refreshAt = Time.unscaledTime + 0.3f;
                cache.Clear();
                foreach (var icon in root.GetComponentsInChildren<ItemIcon>(false))
                    if (icon.tooltipProvider) cache.Add(icon.tooltipProvider);
                foreach (var icon in root.GetComponentsInChildren<EquipmentIcon>(false))
                    if (icon.tooltipProvider) cache.Add(icon.tooltipProvider);
            }
            TooltipProvider best = null;
            float bestDist = float.MaxValue;
            foreach (var tp in cache) {
                if (!tp || !tp.isActiveAndEnabled) continue;
                var rt = tp.transform as RectTransform;
                if (Hit(rt, ray, out float d, out Vector3 point) && InsideMasks(rt, point) && d < bestDist) {
                    best = tp;
                    bestDist = d;
                }
            }
            return best;
        }

        private static CarouselController Carousel(GameObject go) {
            var t = go.transform;
            // Looks at the object and at most two parents.
            for (int i = 0; i < 3 && t; i++, t = t.parent) {
                var car = t.GetComponent<CarouselController>();
                if (car) return car;
            }
            return null;
        }

        /// <summary>Depth of the dot and focus text: where the ray meets the panel's plane</summary>
        private static void PlaneDepth(RectTransform rt, UnityEngine.Ray ray) {
            // Hits behind the ray origin are ignored; example: a plane 0.1 units away gives
            // focusDist 0.25.
            if (!rt) return;
            var plane = new Plane(rt.forward, rt.position);
            if (plane.Raycast(ray, out float d) && d > 0f)
                focusDist = Mathf.Clamp(d, 0.25f, 30f);
        }

        /// <summary>
        /// A press (right A, or the laser trigger): votes a rule button under the gaze the game won't let
        /// be selected, changes a rule from its summary icon, and steps or clicks buttons the game ignores
        /// A on. A two-choice carousel or a rule choice the game's own click did not change is toggled or
        /// voted two frames later.
        /// </summary>
        private static void HandleAPress(MPEventSystem es, Selectable underGaze) {
            // Set once on the first call, 600 s from then.
            if (lobbyDiagUntil < 0f) lobbyDiagUntil = Time.unscaledTime + 600f;
            bool a = ClickHeld();
            // A rule button under the ray takes priority when it is at least as near as the gazed
            // selectable; canVote is forced on for the click and restored afterward.
            if (a && !prevA && ruleUnderGaze && ruleUnderGaze.choiceDef != null
                && (!underGaze || ruleDist <= DistOf(underGaze, lastRay))) {
                bool wasCanVote = ruleUnderGaze.canVote;
                ruleUnderGaze.canVote = true;
                try { ruleUnderGaze.OnClick(); }
                finally { ruleUnderGaze.canVote = wasCanVote; }
                StaticLogger.LogInfo($"[VR gaze] A voted '{ruleUnderGaze.choiceDef.globalName}' (rule button the game won't let gaze select).");
            } else if (a && !prevA) {
                var selected = es ? es.currentSelectedGameObject : null;
                MPButton selectedButton = selected && selected == gazeSelected
                    ? selected.GetComponent<MPButton>() : null;
                RuleChoiceController heldRule = null;
                if (selected && selected == gazeSelected) {
                    // Rules in the vote summary grid are handled below; other rules within three
                    // levels are recorded to be voted later if the game's click does not reach
                    // them.
                    if (!selected.transform.parent
                        || selected.transform.parent.name != "VoteResultGridContainer") {
                        var cand = selected.transform;
                        for (int i = 0; i < 3 && cand && !heldRule; i++, cand = cand.parent)
                            heldRule = cand.GetComponent<RuleChoiceController>();
                        if (heldRule) {
                            pendingRule = heldRule; pendingRuleFrame = Time.frameCount;
                        }
                    }
                }
                if (selected && selected == gazeSelected) {
                    var toggle = Carousel(selected);
                    // Only a two-choice carousel is recorded, with its index, so a toggle that
                    // didn't take can be done two frames later.
                    if (toggle != null && toggle.choices != null && toggle.choices.Length == 2) {
                        pendingCar = toggle;
                        pendingCarIndex = toggle.selectionIndex;
                        pendingCarFrame = Time.frameCount;
                    }
                }
                var summaryRule = selectedButton ? selected.GetComponent<RuleChoiceController>() : null;
                // A summary icon cycles the rule to its next option; both flags are forced on for
                // the click and restored even if it throws.
                if (summaryRule && selected.transform.parent
                    && selected.transform.parent.name == "VoteResultGridContainer"
                    && summaryRule.choiceDef != null) {
                    bool wasCanVote = summaryRule.canVote;
                    bool wasCycle = summaryRule.cycleThroughOptions;
                    summaryRule.canVote = true;
                    summaryRule.cycleThroughOptions = true;
                    try { summaryRule.OnClick(); }
                    finally {
                        summaryRule.canVote = wasCanVote;
                        summaryRule.cycleThroughOptions = wasCycle;
                    }
                    StaticLogger.LogInfo($"[VR gaze] A changed rule '{summaryRule.choiceDef.ruleDef.globalName}' from its summary icon (was {summaryRule.choiceDef.tooltipNameToken}).");
                } else if (selectedButton && selectedButton.disableGamepadClick && selectedButton.IsInteractable() && !MPButton.isIgnore) {
                    var car = Carousel(selectedButton.gameObject);
                    if (car != null && car.choices != null && car.choices.Length > 2) {
                        int n = car.choices.Length;
                        car.MoveCarousel(car.selectionIndex >= n - 1 ? -(n - 1) : 1);
                        StaticLogger.LogInfo($"[VR gaze] A stepped '{selectedButton.name}' to choice {car.selectionIndex + 1}/{n}.");
                    } else {
                        StaticLogger.LogInfo($"[VR gaze] A clicked '{selectedButton.name}' (game ignores A on it; gaze-selected).");
                        selectedButton.InvokeClick();
                    }
                }
            }
            // Two frames after the press, an unchanged two-choice carousel is flipped.
            if (pendingCar && Time.frameCount >= pendingCarFrame + 2) {
                if (pendingCar.selectionIndex == pendingCarIndex && pendingCar.choices != null
                    && pendingCar.choices.Length == 2) {
                    pendingCar.BoolCarousel();
                    StaticLogger.LogInfo($"[VR gaze] A toggled check box '{pendingCar.name}' to {pendingCar.selectionIndex} (the game's own click did not change it).");
                }
                pendingCar = null;
            }
            if (pendingRule && Time.frameCount >= pendingRuleFrame + 2) {
                // The OnClick hook did not fire since the press, so the rule is voted here with
                // canVote forced on.
                if (lastRuleClickFrame < pendingRuleFrame) {
                    bool wasCanVote = pendingRule.canVote;
                    pendingRule.canVote = true;
                    try { pendingRule.OnClick(); }
                    finally { pendingRule.canVote = wasCanVote; }
                    StaticLogger.LogInfo($"[VR gaze] A voted '{pendingRule.choiceDef?.globalName ?? "?"}' (the game's own click did not; canVote was {wasCanVote}).");
                }
                pendingRule = null;
            }
            // Stored last, so every branch above sees the same edge.
            prevA = a;
        }

        internal static bool Hit(RectTransform rt, UnityEngine.Ray ray, out float d, out Vector3 point) {
            // The plane passes through the rect's pivot and faces its forward; only hits in front
            // of the ray origin count.
            d = 0f; point = Vector3.zero;
            if (!rt) return false;
            var plane = new Plane(rt.forward, rt.position);
            if (!plane.Raycast(ray, out d) || d <= 0f) return false;
            point = ray.GetPoint(d);
            var local = rt.InverseTransformPoint(point);
            return rt.rect.Contains(new Vector2(local.x, local.y));
        }

        /// <summary>Hit test with the panel grown by margin (fraction of its size per side)</summary>
        private static bool HitWithMargin(RectTransform rt, UnityEngine.Ray ray, float margin) {
            // Example: a margin of 0.15 on a 200×100 rect accepts points up to 30 units left or
            // right and 15 up or down beyond its edges.
            if (!rt) return false;
            var plane = new Plane(rt.forward, rt.position);
            if (!plane.Raycast(ray, out float d) || d <= 0f) return false;
            var local = rt.InverseTransformPoint(ray.GetPoint(d));
            var r = rt.rect;
            float mx = r.width * margin, my = r.height * margin;
            return local.x >= r.xMin - mx && local.x <= r.xMax + mx
                && local.y >= r.yMin - my && local.y <= r.yMax + my;
        }

        /// <summary>Every active mask among the parents up to the root Canvas must contain the point, so a
        /// clipped-away button does not catch the gaze</summary>
        private static bool InsideMasks(RectTransform rt, Vector3 worldPoint) {
            for (var p = rt.parent; p; p = p.parent) {
                var prt = p as RectTransform;
                if (prt) {
                    var rect2d = prt.GetComponent<RectMask2D>();
                    var mask = rect2d ? null : prt.GetComponent<Mask>();
                    if ((rect2d && rect2d.isActiveAndEnabled) || (mask && mask.isActiveAndEnabled)) {
                        var local = prt.InverseTransformPoint(worldPoint);
                        if (!prt.rect.Contains(new Vector2(local.x, local.y))) return false;
                    }
                    var canvas = p.GetComponent<Canvas>();
                    if (canvas && canvas.isRootCanvas) break;
                }
            }
            return true;
        }

        private static Kind KindOf(Selectable s) {
            // Only world-space roots are cached; other selectables stay Skip and are worked out
            // again on each call.
            if (kinds.TryGetValue(s, out var k)) return k;
            k = Kind.Skip;
            var canvas = s.GetComponentInParent<Canvas>();
            var root = canvas ? canvas.rootCanvas : null;
            if (root && root.renderMode == RenderMode.WorldSpace) {
                if (s.GetComponentInParent<PickupPickerPanel>()
                    || s.GetComponentInParent<RemoteOperationDronePickerPanel>()
                    || s.GetComponentInParent<DroneScrapperPickerPanel>()) k = Kind.Picker;
                else if (s.GetComponentInParent<HUD>()) k = Kind.Skip; // HUD panels (wrist/drones)
                else k = Kind.Menu;
                kinds[s] = k;
            }
            return k;
        }

        /// <summary>
        /// Order: picker pickup text, then drone text, then the button's own or a child's tooltip;
        /// each stage falls through when it gives no title.
        /// </summary>
        private static void TextFor(Selectable s, out string title, out string body) {
            title = null; body = null;
            var mp = s as MPButton;
            if (mp && pickerButtons.TryGetValue(mp, out var pi)) { PickupText(pi, out title, out body); if (!string.IsNullOrEmpty(title)) return; }
            if (mp && droneButtons.TryGetValue(mp, out var di)) {
                var dd = DroneCatalog.GetDroneDef(di);
                // The description is used unless empty or invalid, then the pickup token; the
                // title comes from the name token.
                if (dd != null) { title = Language.GetString(dd.nameToken); var t = !string.IsNullOrEmpty(dd.descriptionToken) && !Language.IsTokenInvalid(dd.descriptionToken) ? dd.descriptionToken : dd.pickupToken; if (!string.IsNullOrEmpty(t)) body = Language.GetString(t); if (!string.IsNullOrEmpty(title)) return; }
            }
            var tp = s.GetComponent<TooltipProvider>();
            if (!tp) tp = s.GetComponentInChildren<TooltipProvider>();
            if (tp && tp.tooltipIsAvailable) {
                title = Safe(() => tp.titleText);
                body = Safe(() => tp.bodyText);
            }
        }

        /// <summary>
        /// Items first, then equipment; anything else gets only its name, with no body.
        /// </summary>
        private static void PickupText(PickupIndex index, out string title, out string body) {
            title = null; body = null;
            var pd = PickupCatalog.GetPickupDef(index);
            if (pd == null) return;
            if (pd.itemIndex != ItemIndex.None) {
                var item = ItemCatalog.GetItemDef(pd.itemIndex);
                if (item != null) {
                    title = Language.GetString(item.nameToken);
                    body = Language.GetString(Language.IsTokenInvalid(item.descriptionToken) ? item.pickupToken : item.descriptionToken);
                }
            } else if (pd.equipmentIndex != EquipmentIndex.None) {
                var eq = EquipmentCatalog.GetEquipmentDef(pd.equipmentIndex);
                if (eq != null) {
                    title = Language.GetString(eq.nameToken);
                    body = Language.GetString(Language.IsTokenInvalid(eq.descriptionToken) ? eq.pickupToken : eq.descriptionToken);
                }
            } else if (!string.IsNullOrEmpty(pd.nameToken)) title = Language.GetString(pd.nameToken);
        }

        /// <summary>
        /// The rule choice button under the gaze that the game won't let be selected; A votes through it.
        /// </summary>
        internal static MPButton HoveredRuleButton {
            // Null once selection is off or the hovered button is no longer active.
            get {
                if (!SelectOn || !hovered || !hovered.isActiveAndEnabled) return null;
                return hovered;
            }
        }

        /// <summary>
        /// float.MaxValue when not hit, so any hit rule button compares as nearer.
        /// </summary>
        private static float DistOf(Selectable s, UnityEngine.Ray ray) {
            var rt = s ? s.transform as RectTransform : null;
            return rt && Hit(rt, ray, out float d, out _) ? d : float.MaxValue;
        }

        /// <summary>
        /// Rising edge of right-hand A or the laser trigger, read through ClickHeld.
        /// </summary>
        private static bool RightAJustPressed() {
            bool now = ClickHeld();
            // Keeps its own previous state in prevAForRay, so it does not consume the edge
            // HandleAPress reads through prevA.
            bool pressed = now && !prevAForRay;
            prevAForRay = now;
            return pressed;
        }

        /// <summary>
        /// Moving either controller stick counts as using it, for a short grace period after motion stops.
        /// </summary>
        private static bool StickActive() {
            for (int h = 0; h < 2; h++) {
                var dev = InputDevices.GetDeviceAtXRNode(h == 0 ? XRNode.LeftHand : XRNode.RightHand);
                if (dev.isValid && dev.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 v) && v.magnitude > 0.5f)
                    stickUntil = Time.unscaledTime + 1f;
            }
            return Time.unscaledTime < stickUntil;
        }

        /// <summary>
        /// Edge scrolling: looking near the top or bottom edge of the vertical scroll list holding the gazed
        /// selection scrolls it, faster towards the edge. Runs in RoR2Application.onUpdate.
        /// </summary>
        private static void EdgeScroll() {
            // Needs a menu in use, selection on, no laser drag and a live gaze selection inside a
            // vertical ScrollRect.
            if (LaserDrag.Dragging || !SelectOn || !gazeSelected || !gazeSelected.activeInHierarchy || !Utils.isUsingUI) return;
            var cam = lastCam;
            if (!cam) return;
            var scroll = gazeSelected.GetComponentInParent<UnityEngine.UI.ScrollRect>();
            if (!scroll || !scroll.vertical || !scroll.content) return;
            // The viewport is used when set, otherwise the scroll rect itself.
            var view = scroll.viewport ? scroll.viewport : scroll.transform as RectTransform;
            var ray = PointerRay(cam);
            var plane = new Plane(view.forward, view.position);
            if (!plane.Raycast(ray, out float d)) return;
            var local = view.InverseTransformPoint(ray.GetPoint(d));
            var r = view.rect;
            if (local.x < r.xMin || local.x > r.xMax) return;
            // v runs from 0 at the bottom of the view to 1 at the top; outside 0–1 nothing
            // scrolls.
            float v = (local.y - r.yMin) / r.height;
            float dir = 0f;
            // Speed grows towards the edge. Example: v = 0.95 gives (0.95 − 0.85) / 0.15 ≈ 0.67
            // upward.
            if (v > 1f - EdgeZone && v <= 1f) dir = (v - (1f - EdgeZone)) / EdgeZone;
            else if (v < EdgeZone && v >= 0f) dir = -(EdgeZone - v) / EdgeZone;
            if (dir == 0f) return;
            // Content shorter than the view plus one unit cannot scroll.
            float range = scroll.content.rect.height - r.height;
            if (range <= 1f) return;
            // Normalised step. Example: view 300, content 900 gives range 600; at full speed
            // 0.8·300/600 = 0.4 per second, 0.8 view heights per second.
            float delta = dir * EdgeSpeed * r.height / range * Time.unscaledDeltaTime;
            edgeScrollingUntil = Time.unscaledTime + 1f;
            inEdgeScroll = true;
            try {
                scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + delta);
                var helper = scroll.GetComponent<HGScrollRectHelper>();
                if (helper) {
                    // The helper's target is matched so it doesn't pull the list back to where it
                    // was.
                    helper.idealVerticalNormalizedPosition = scroll.verticalNormalizedPosition;
                    helper.scrollbarVelocity = 0f;
                }
            } finally {
                inEdgeScroll = false;
            }
            lastEdgeRect = scroll;
            lastEdgeAfter = scroll.verticalNormalizedPosition;
        }

        internal static bool SuppressScroll => SelectOn;

        /// <summary>
        /// A throwing text getter gives null, which the text display treats as empty.
        /// </summary>
        private static string Safe(Func<string> f) {
            try { return f(); }
            catch { return null; }
        }

        /// <summary>Copy of a UI material that always draws on top</summary>
        private static Material OnTop(Material baseMat, string name) {
            // Depth test Always and queue 5000 make the copy draw over the scene and the rest of
            // the UI.
            if (!baseMat) return null;
            var mat = new Material(baseMat) { name = name };
            mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
            mat.renderQueue = 5000;
            return mat;
        }

        private void ShowDot(bool show, UnityEngine.Camera cam) {
            // With nothing to show, or no camera, the dot is hidden.
            if (!show || !cam) {
                if (dot && dot.activeSelf) dot.SetActive(false);
                return;
            }
            if (!dot || dot.transform.parent != cam.transform) BuildDot(cam);
            // The laser dot sits at the hit point facing the camera; the gaze dot sits straight
            // ahead at focusDist. Scale grows with distance so its apparent size holds: 0.001 at
            // 1.5 units, 0.002 at 3.
            if (LaserActive) {
                var hit = LaserHitPoint;
                dot.transform.position = hit;
                dot.transform.rotation = Quaternion.LookRotation(hit - cam.transform.position, cam.transform.up);
                float dist = Vector3.Distance(cam.transform.position, hit);
                dot.transform.localScale = Vector3.one * (0.001f * dist / 1.5f);
            } else {
                dot.transform.localPosition = new Vector3(0f, 0f, focusDist);
                dot.transform.localRotation = Quaternion.identity;
                dot.transform.localScale = Vector3.one * (0.001f * focusDist / 1.5f);
            }
            if (!dot.activeSelf) dot.SetActive(true);
        }

        private static GameObject NewCanvas(string name, UnityEngine.Camera cam, Vector3 localPos, float scale) {
            // A world-space canvas childed to the camera, sorting order 32000 so it sorts above
            // other canvases.
            var go = new GameObject(name) { layer = LayerIndex.ui.intVal };
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * scale;
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.worldCamera = cam;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 32000;
            return go;
        }

        private void BuildDot(UnityEngine.Camera cam) {
            if (dot) Destroy(dot);
            // 12 units at scale 0.001 give a dot 0.012 world units wide.
            dot = NewCanvas("VRMod GazeDot", cam, new Vector3(0f, 0f, 1.5f), 0.001f);
            var img = new GameObject("Dot").AddComponent<UnityEngine.UI.Image>();
            img.gameObject.layer = LayerIndex.ui.intVal;
            img.transform.SetParent(dot.transform, false);
            img.raycastTarget = false;
            img.color = Color.white;
            img.sprite = DotSprite();
            img.rectTransform.sizeDelta = new Vector2(12f, 12f);
            var mat = OnTop(Canvas.GetDefaultCanvasMaterial(), "VR gaze dot (on top)");
            if (mat) img.material = mat;
        }

        private static Sprite DotSprite() {
            // Built once and reused.
            if (dotSprite) return dotSprite;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            float radius = 16f;
            for (int y = 0; y < 32; y++) {
                for (int x = 0; x < 32; x++) {
                    float dist = Mathf.Sqrt((x + 0.5f - radius) * (x + 0.5f - radius) + (y + 0.5f - radius) * (y + 0.5f - radius));
                    // Alpha is 16 minus the distance from the centre, clamped to 0–1, so the disc
                    // is solid with a one-pixel soft rim.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(radius - dist)));
                }
            }
            tex.Apply();
            dotSprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            return dotSprite;
        }

        private void ShowText(string title, string body, UnityEngine.Camera cam) {
            // Hidden when both strings are empty or there is no camera.
            if ((string.IsNullOrEmpty(title) && string.IsNullOrEmpty(body)) || !cam) {
                if (textRoot && textRoot.activeSelf) textRoot.SetActive(false);
                return;
            }
            if (!textRoot || textRoot.transform.parent != cam.transform) BuildText(cam);
            // Everything scales with focusDist / 1.4. Example: at 2.8 the panel is twice as big
            // and sits 0.32 below the line of sight.
            float scale = focusDist / 1.4f;
            textRoot.transform.localPosition = new Vector3(0f, -0.16f * scale, focusDist);
            textRoot.transform.localScale = Vector3.one * (0.0008f * scale);
            // The title is bold at 125% size; the body follows on a new line, or stands alone.
            string content = string.IsNullOrEmpty(title) ? "" : "<b><size=125%>" + title + "</size></b>";
            if (!string.IsNullOrEmpty(body))
                content = content + (content.Length > 0 ? "\n" : "") + body;
            // Assigned only on change, to avoid a text rebuild every frame.
            if (text.text != content) text.text = content;
            if (!textRoot.activeSelf) textRoot.SetActive(true);
        }

        private void BuildText(UnityEngine.Camera cam) {
            if (textRoot) Destroy(textRoot);
            textRoot = NewCanvas("VRMod GazeText", cam, new Vector3(0f, -0.16f, 1.4f), 0.0008f);
            var rootRt = textRoot.GetComponent<RectTransform>();
            // Panel size follows the configured text size: at 34 it is 860×380, at 17 half that.
            float sizeScale = ModConfig.GazeTextSize.Value / 34f;
            rootRt.sizeDelta = new Vector2(860f * sizeScale, 380f * sizeScale);
            // Top-centre pivot, so the panel hangs down from its position below the line of sight.
            rootRt.pivot = new Vector2(0.5f, 1f);

            var bg = new GameObject("Background").AddComponent<UnityEngine.UI.Image>();
            bg.gameObject.layer = LayerIndex.ui.intVal;
            bg.transform.SetParent(textRoot.transform, false);
            bg.raycastTarget = false;
            bg.color = new Color(0f, 0f, 0f, ModConfig.GazeTextBackgroundOpacity.Value);
            var bgRt = bg.rectTransform;
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = bgRt.offsetMax = Vector2.zero;
            var bgMat = OnTop(Canvas.GetDefaultCanvasMaterial(), "VR gaze text bg (on top)");
            if (bgMat) bg.material = bgMat;

            text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            text.gameObject.layer = LayerIndex.ui.intVal;
            text.transform.SetParent(textRoot.transform, false);
            text.raycastTarget = false;
            text.fontSize = ModConfig.GazeTextSize.Value;
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.color = new Color(0.95f, 0.92f, 0.85f, 1f);
            var textRt = text.rectTransform;
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(16f, 12f);
            textRt.offsetMax = new Vector2(-16f, -12f);
            // Copies the font material to draw on top, at queue 5001, one after the background; if
            // that fails the default material stays.
            try {
                var mat = new Material(text.fontSharedMaterial) { name = "VR gaze text (on top)" };
                mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
                mat.renderQueue = 5001;
                text.fontMaterial = mat;
            } catch {
            }
        }
    }
}
