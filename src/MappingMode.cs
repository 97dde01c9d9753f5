using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ConVar;
using RoR2.UI;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;
using VRMod.Inputs;

namespace VRMod
{
    // Developer / playtest helpers.
    //
    //  MODEL WATCHER (always on):
    //    - Rebuilds the hands when the body enters or leaves its Reaper form
    //      or swaps its model.
    //
    //  RuntimeHandsDebug=true adds these:
    //    1. FREEZE: press GRIPS + LEFT STICK in together to toggle a freeze
    //       (only when you are the only player). By default time stops
    //       (Time.timeScale = 0). With FreezeKeepsCharacter=true time keeps
    //       running instead: on the host, combat directors and enemy AI are
    //       switched off, enemy input is zeroed each tick and your own body
    //       gets god mode, so you can still move and fire skills.
    //    2. POLYMORPH / REAPER test: press GRIPS + RIGHT STICK in together to
    //       toggle between your current character and something else
    //       (host/solo only).
    //         - Acolyte: toggles NORMAL <-> REAPER form via the game's own
    //           AcolyteBodySwapController (SwapBody/UnswapBody).
    //         - Anything else: TransformBody("PolymorphLemurianBody") and back.
    //    3. Acolyte INFINITE soul while debugging.
    internal static class MappingMode
    {
        internal static bool IsFrozen => frozen;

        internal static void Init()
        {
            RoR2Application.onUpdate += Tick;
        }

        /// <summary>
        /// Runs on every application update. The model watcher has its own try, so a failure there
        /// never skips the freeze handling below.
        /// </summary>
        private static void Tick()
        {
            try
            {
                WatchModel();
            }
            catch (System.Exception ex)
            {
                StaticLogger.LogWarning("[VR mapping] model watcher: " + ex.Message);
            }

            // Turning RuntimeHandsDebug off while frozen releases the freeze. Otherwise time would
            // stay at 0, or enemies would stay disabled, with no chord to undo it.
            if (!ModConfig.RuntimeHandsDebug.Value)
            {
                if (frozen)
                    SetFrozen(false, "RuntimeHandsDebug turned off");

                return;
            }

            try
            {
                PollFreezeChord();
            }
            catch (System.Exception ex)
            {
                StaticLogger.LogWarning("[VR mapping] freeze: " + ex.Message);
            }

            // An effect that resumes the time scale cannot leave the world dead.
            if (frozen && frozenTime && Time.timeScale != 0f)
                Time.timeScale = 0f;

            // The world freeze is reapplied every tick so that directors and masters appearing
            // later are caught too.
            if (frozen && !frozenTime)
                KeepWorldFrozen();

            // Retried every tick until an Acolyte body shows up; after that it is never retried.
            if (!infiniteSoulSet)
                TryInfiniteSoul();
        }

        // The body, model and Reaper form the hands were last built for.
        private static UnityEngine.Transform lastModel;
        private static bool lastReaper;
        /// <summary>
        /// Stays set across ticks until the body leaves its transform state.
        /// </summary>
        private static bool handRebuildPending;

        private static RoR2.CharacterBody lastBody;

        private static void WatchModel()
        {
            RoR2.CharacterBody body = MotionControls.currentBody;
            // Losing the body clears the baseline, so the next body is taken as new and recorded
            // silently.
            if (!body || !body.modelLocator)
            {
                lastBody = null;
                lastModel = null;
                return;
            }

            UnityEngine.Transform model = body.modelLocator.modelTransform;
            RoR2.AcolyteBodySwapController swap = body.GetComponent<RoR2.AcolyteBodySwapController>();
            bool reaperForm = swap && swap.isReaperForm;

            if (body != lastBody)
            {
                // Brand-new body: baseline silently so an already-swapped model at
                // this moment is not mistaken for a pending transformation.
                lastBody = body;
                lastModel = model;
                lastReaper = reaperForm;
                return;
            }

            if (reaperForm != lastReaper)
            {
                // A form entered or left: rebuild once the transformation state has
                // ended rather than waiting on a model change to come along.
                lastReaper = reaperForm;
                StaticLogger.LogInfo("[VR mapping] '" + body.name + "' " + (reaperForm ? "entered" : "left") + " its Reaper form - rebuilding hands and view.");
                CameraFixes.RequestReanchor(reaperForm ? "Reaper form" : "normal form");
                handRebuildPending = true;
            }

            // While a rebuild is pending, the model-change check below is skipped.
            if (handRebuildPending)
            {
                if (InTransformState(body))
                    return;                                // still transforming; rebuild waits until the state ends

                handRebuildPending = false;
                StaticLogger.LogInfo("[VR mapping] '" + body.name + "' transformation finished - rebuilding hands.");
                MotionControls.SetHandPair(body);
                return;
            }

            // A null model leaves the baseline alone, so a model that appears later counts as a
            // change.
            if (!model || model == lastModel)
                return;                                    // same model: nothing to do

            StaticLogger.LogInfo("[VR mapping] '" + body.name + "' swapped model '" + (lastModel ? lastModel.name : "none") + "' -> '" + model.name + "' - rebuilding hands for this form.");
            lastModel = model;
            MotionControls.SetHandPair(body);
        }

        // True while the body's "Body" state machine runs a spawn, body-swap or return state.
        private static bool InTransformState(RoR2.CharacterBody body)
        {
            // Only the first "Body" machine with a state decides the result.
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
            {
                if (!machine || machine.customName != "Body" || machine.state == null)
                    continue;

                string stateName = machine.state.GetType().Name;
                // Type names have no namespace. Spawn and body-swap states match by substring;
                // "Return" and "FinishReturn" must match exactly.
                return stateName.Contains("SpawnState") || stateName.Contains("BodySwap") || stateName == "Return" || stateName == "FinishReturn";
            }
            return false;
        }

        // ---- freeze -------------------------------------------------------

        private static bool frozen;
        private static bool frozenTime;
        private static bool prevChord, prevPolyChord;
        private static readonly List<Behaviour> disabledByFreeze = new List<Behaviour>();
        private static HealthComponent godTarget;
        private static bool godWasOn;

        // Both grips + LEFT stick click (Primary2DAxisClick) toggle the freeze.
        private static void PollFreezeChord()
        {
            const InputHelpers.Button grip = InputHelpers.Button.GripButton;
            const InputHelpers.Button stick = InputHelpers.Button.Primary2DAxisClick;

            InputDevice left = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
            InputDevice right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            // Each button needs a supported query (the return value) and a pressed value (the out
            // value).
            bool chord = left.isValid && InputHelpers.IsPressed(left, grip, out bool g1) && g1
                      && right.isValid && InputHelpers.IsPressed(right, grip, out bool g2) && g2
                      && left.isValid && InputHelpers.IsPressed(left, stick, out bool s1) && s1;

            // Both grips + RIGHT stick click = polymorph / Reaper test (see class note).
            bool polyChord = left.isValid && InputHelpers.IsPressed(left, grip, out bool p1) && p1
                          && right.isValid && InputHelpers.IsPressed(right, grip, out bool p2) && p2
                          && right.isValid && InputHelpers.IsPressed(right, stick, out bool p3) && p3;

            // Both chords are edge-triggered, so holding the buttons never repeats. Clicking both
            // sticks at once fires both toggles in the same tick.
            if (polyChord && !prevPolyChord)
                TogglePolymorph();
            prevPolyChord = polyChord;

            if (chord && !prevChord)
            {
                // Only freezing is refused when other players are present; unfreezing is always
                // allowed, so a freeze cannot get stuck.
                if (!frozen && !IsSolo())
                {
                    // The freeze works on the host's own simulation, so it is refused
                    // while other players are in the game.
                    StaticLogger.LogInfo("[VR mapping] Freeze is only available when you are the only player.");
                }
                else
                {
                    SetFrozen(!frozen, "both grips + left stick click");
                }
            }
            prevChord = chord;
        }
        
        // Reaper / transform test: switch the body back and forth so hand/model
        // anchors on alternate forms can be tested.
        private static string polymorphReturnBody;
        private const string PolymorphBody = "PolymorphLemurianBody";

        private static void TogglePolymorph()
        {
            if (!IsSolo())
            {
                StaticLogger.LogInfo("[VR mapping] Polymorph test is only available when you are the only player.");
                return;
            }

            RoR2.CharacterBody body = MotionControls.currentBody;
            RoR2.CharacterMaster master = body ? body.master : null;
            // TransformBody and the swap calls run only on the server. Clients, and bodies without
            // a master, do nothing.
            if (!master || !NetworkServer.active)
                return;

            RoR2.AcolyteBodySwapController swap = body.GetComponent<RoR2.AcolyteBodySwapController>();
            if (swap)
            {
                // Acolyte (host/solo only): exactly the game's own transformation.
                if (swap.isReaperForm)
                {
                    StaticLogger.LogInfo("[VR mapping] Reaper test: back to normal Acolyte.");
                    swap.UnswapBody();
                }
                else
                {
                    StaticLogger.LogInfo("[VR mapping] Reaper test: Acolyte -> Reaper form. Both grips + right stick click again to change back.");
                    swap.SwapBody();
                }
                return;
            }

            // Instantiated names carry "(Clone)". For example, "SomeBody(Clone)" becomes
            // "SomeBody", which can be passed back to TransformBody.
            string currentName = body.name.Replace("(Clone)", "").Trim();
            if (currentName != PolymorphBody)
            {
                polymorphReturnBody = currentName;
                StaticLogger.LogInfo("[VR mapping] Polymorph test: '" + currentName + "' -> '" + PolymorphBody + "'. Both grips + right stick click again to change back.");
                master.TransformBody(PolymorphBody);
            }
            else if (!string.IsNullOrEmpty(polymorphReturnBody))
            {
                StaticLogger.LogInfo("[VR mapping] Polymorph test: back to '" + polymorphReturnBody + "'.");
                master.TransformBody(polymorphReturnBody);
            }
        }

        private static bool IsSolo()
        {
            // Zero users also counts as solo.
            return NetworkUser.readOnlyInstancesList.Count <= 1;
        }

        // World-only freeze (when FreezeKeepsCharacter=true): no time-scale change,
        // but everyone else is still. We disable the systems that create enemies
        // and run their AI, while the player's own character keeps working.
        private static void KeepWorldFrozen()
        {
            // On a client nothing is disabled, and no god mode is applied.
            if (!NetworkServer.active)
                return; // simulation runs on the host

            // 1. Stop new enemies from spawning (wave directors).
            foreach (CombatDirector director in CombatDirector.instancesList)
            {
                // Only directors that were enabled are recorded. Ones the game had already
                // disabled stay disabled after release.
                if (director && director.enabled)
                {
                    director.enabled = false;
                    disabledByFreeze.Add(director);
                }
            }

            // 2. Stop existing enemies from thinking/acting. Disable each non-player
            //    master's AI (movement/skill selection).
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                // Player masters are skipped, so other players' AI and input are never touched.
                if (!master || master.playerCharacterMasterController)
                    continue; // never freeze players

                foreach (BaseAI ai in master.GetComponents<BaseAI>())
                {
                    if (ai && ai.enabled)
                    {
                        ai.enabled = false;
                        disabledByFreeze.Add(ai);
                    }
                }

                // Belt-and-braces: clear any latched controller input.
                CharacterBody body = master.GetBody();
                if (body && body.inputBank)
                {
                    body.inputBank.moveVector = Vector3.zero;
                    body.inputBank.skill1.PushState(false);
                    body.inputBank.skill2.PushState(false);
                    body.inputBank.skill3.PushState(false);
                    body.inputBank.skill4.PushState(false);
                    body.inputBank.jump.PushState(false);
                }
            }

            // 3. God mode for the local player's body while frozen; the previous
            //    setting is restored when the body changes or the freeze ends.
            CharacterBody playerBody = MotionControls.currentBody;
            HealthComponent playerHealth = playerBody ? playerBody.healthComponent : null;
            // God mode is applied only when the target changes, and the old target gets its own
            // prior value back. Example: after a respawn, the dead body is restored and the new
            // body's setting is captured.
            if (playerHealth != godTarget)
            {
                if (godTarget)
                    godTarget.godMode = godWasOn;
                godTarget = playerHealth;
                if (playerHealth)
                {
                    godWasOn = playerHealth.godMode;
                    playerHealth.godMode = true;
                }
            }
        }

        private static void ReleaseWorldFreeze()
        {
            // Destroyed components fail the Unity null check and are skipped. The list is cleared,
            // so a later freeze starts fresh.
            foreach (Behaviour component in disabledByFreeze)
            {
                if (component)
                    component.enabled = true;
            }
            disabledByFreeze.Clear();
            if (godTarget)
                godTarget.godMode = godWasOn;
            godTarget = null;
        }

        private static void SetFrozen(bool value, string why)
        {
            frozen = value;
            if (frozen)
            {
                // The mode is fixed when freezing. Changing FreezeKeepsCharacter while frozen
                // takes effect only on the next freeze.
                frozenTime = !ModConfig.FreezeKeepsCharacter.Value;
                if (frozenTime)
                    Time.timeScale = 0f;
                else
                    KeepWorldFrozen();

                Inputs.KeyItemIndicator.SetStatus(
                    "<b>FROZEN</b> (" + (frozenTime ? "time" : "world - you can move") + ")\n<size=80%>Both grips + left stick: resume</size>");
            }
            else
            {
                if (frozenTime)
                {
                    // While paused, the time scale is left alone so the pause menu keeps time
                    // stopped.
                    if (!RoR2.PauseManager.isPaused)
                        Time.timeScale = 1f;
                }
                else
                {
                    ReleaseWorldFreeze();
                }
                // Reset after the branch above, because that branch reads it.
                frozenTime = false;

                Inputs.KeyItemIndicator.SetStatus(null);
            }
            StaticLogger.LogInfo("[VR mapping] " + (frozen
                ? (frozenTime
                    ? "FROZEN (time stopped)"
                    : "FROZEN (world only: enemy AI + directors off, god mode; your character keeps running)")
                : "resumed") + " (" + why + "). Config edits still apply every 3 s.");
        }

        // ---- Acolyte infinite soul ---------------------------------------

        private static bool infiniteSoulSet;

        private static void TryInfiniteSoul()
        {
            // Turns on acolyte_infinite_soul once an Acolyte body is present, so the
            // Reaper transformation does not time out while testing.
            RoR2.CharacterBody body = MotionControls.currentBody;
            if (!body || !body.name.StartsWith("AcolyteBody"))
                return; // wait until the Acolyte body is actually present

            // Set before the lookup, so a missing field or an exception is not retried every
            // frame.
            infiniteSoulSet = true; // from here on, leave whatever the player set alone
            try
            {
                // Looked up by name, as either public or non-public static.
                FieldInfo f = typeof(RoR2.AcolyteFormController).GetField("cvInfiniteSoul", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                BoolConVar cv = (f != null) ? (f.GetValue(null) as BoolConVar) : null;
                if (cv == null)
                {
                    StaticLogger.LogWarning("[VR mapping] acolyte_infinite_soul not found in this game version.");
                    return;
                }
                cv.SetBool(true);
                StaticLogger.LogInfo("[VR mapping] acolyte_infinite_soul ON (RuntimeHandsDebug) - Acolyte's transformation will not time out.");
            }
            catch (System.Exception ex)
            {
                StaticLogger.LogWarning("[VR mapping] could not set acolyte_infinite_soul: " + ex.Message);
            }
        }
    }
}
