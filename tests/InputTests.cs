/*
 * Checks how VR controller input becomes the game's input. It covers the default button layout and
 * stick axes, tap and hold on left Y, chords with left X as a modifier, and wand detection
 * switching the layout. It also covers bindings read from and written to the config, chord text
 * parsing, left-handed swapping, conflicts, capturing a new binding, and context choices for
 * interact and drone flight. Input goes through Host's Left and Right devices and is read back
 * with Button and Axis, the local player's action values by element number. Most tests start with
 * Fresh and Controllers so earlier timing windows have passed and both devices are connected and
 * released.
 */
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.XR;
using VRMod.Inputs;
using VRMod.Inputs.Bindings;
using Xunit;
using static VRMod.Tests.Host;

namespace VRMod.Tests
{
    public class InputTests
    {
        private static readonly InputFeatureUsage<bool> X = CommonUsages.primaryButton, Y = CommonUsages.secondaryButton;

        [Fact]
        public void DefaultLayoutSetsEachElementWhileHeldAndSticksReachTheAxes()
        {
            Fresh();
            Controllers();
            // Each row pairs a control with the action element it must set while held and clear
            // once released, for example right trigger to 8 and left trigger to 9.
            var layout = new (InputDevice dev, InputFeatureUsage<bool> usage, int element)[]
            {
                (Right, CommonUsages.triggerButton, 8), (Left, CommonUsages.triggerButton, 9), (Left, CommonUsages.gripButton, 10),
                (Right, CommonUsages.gripButton, 11), (Right, X, 6), (Right, Y, 7), (Left, CommonUsages.primary2DAxisClick, 13),
                (Right, CommonUsages.primary2DAxisClick, 14),
            };
            foreach (var (dev, usage, element) in layout)
            {
                Set(dev, usage, true);
                Assert.True(Button(element), "element " + element);
                Set(dev, usage, false);
                Assert.False(Button(element), "element " + element);
            }
            // Stick values pass through unchanged: the left stick to axes 0 and 1, the right stick
            // to 2 and 3.
            Left.SetFeatureValue(CommonUsages.primary2DAxis, new Vector2(0.5f, -1f));
            Right.SetFeatureValue(CommonUsages.primary2DAxis, new Vector2(1f, 0.25f));
            Engine.Step();
            Assert.Equal((0.5f, -1f, 1f, 0.25f), (Axis(0), Axis(1), Axis(2), Axis(3)));
            Left.SetFeatureValue(CommonUsages.primary2DAxis, Vector2.zero);
            Right.SetFeatureValue(CommonUsages.primary2DAxis, Vector2.zero);
            Engine.Step();
        }

        /// <summary>
        /// Counts the steps on which the element goes from released to pressed, so one pulse counts
        /// once however many frames it lasts.
        /// </summary>
        private static int Rises(int element, int frames)
        {
            int rises = 0;
            bool was = Button(element);
            for (int i = 0; i < frames; i++) { Engine.Step(); if (Button(element) && !was) rises++; was = Button(element); }
            return rises;
        }

        [Fact]
        public void LeftYTapPulsesPauseOnceAndHoldShowsScoreboardOnly()
        {
            Fresh();
            Controllers();
            // Six frames of left Y is a tap, so the scoreboard element 15 stays off. After
            // release, pause element 24 rises exactly once.
            Set(Left, Y, true, 6);
            Assert.False(Button(15));
            Left.SetFeatureValue(Y, false);
            Assert.Equal(1, Rises(24, 30));

            // Forty frames is a hold, so 15 is on while held. The release sends no pause, and 15
            // clears afterwards.
            Set(Left, Y, true, 40);
            Assert.True(Button(15));
            Left.SetFeatureValue(Y, false);
            Assert.Equal(0, Rises(24, 30));
            Assert.False(Button(15));
        }

        [Fact]
        public void LeftXModifierChords()
        {
            Fresh();
            Controllers();
            // Held X, then B: use key item, not jump; X's own Equipment does not fire on release.
            Set(Left, X, true);
            // While X is down, Equipment (12) is withheld because X may yet act as a modifier.
            Assert.False(Button(12));
            Set(Right, Y, true);
            // Use key item (33) is on and Jump (7) is off.
            Assert.True(Button(33));
            Assert.False(Button(7));
            Set(Right, Y, false);
            Left.SetFeatureValue(X, false);
            Assert.Equal(0, Rises(12, 10));

            // Held X, right stick right / left: next / previous element.
            Set(Left, X, true);
            Right.SetFeatureValue(CommonUsages.primary2DAxis, new Vector2(1f, 0f));
            Engine.Step();
            // Next (34) and previous (35) element follow the stick's side, and only one is on at a
            // time.
            Assert.True(Button(34));
            Right.SetFeatureValue(CommonUsages.primary2DAxis, new Vector2(-1f, 0f));
            Engine.Step();
            Assert.True(Button(35));
            Assert.False(Button(34));
            Right.SetFeatureValue(CommonUsages.primary2DAxis, Vector2.zero);
            // Ten released frames let the modifier state clear before the next case.
            Set(Left, X, false, 10);

            // X alone: Equipment once, on release.
            Set(Left, X, true, 5);
            Left.SetFeatureValue(X, false);
            Assert.Equal(1, Rises(12, 10));

            // A and X together, either order: Interact and Equipment together.
            foreach (bool aFirst in new[] { true, false })
            {
                // The first button is held two frames, then the second pressed. Interact (6) and
                // Equipment (12) must both be on.
                Set(aFirst ? Right : Left, X, true, 2);
                Set(aFirst ? Left : Right, X, true);
                Assert.True(Button(6) && Button(12), "A first: " + aFirst);
                Right.SetFeatureValue(X, false);
                Set(Left, X, false, 10);
            }
        }

        /// <summary>
        /// Clears the private detection state on ViveControllers and the plug-in's wandLayout flag
        /// by reflection, so the next controllers connected are treated as the first seen.
        /// </summary>
        private static void ResetWandDetection()
        {
            foreach (string f in new[] { "determined", "kind" })
            {
                FieldInfo field = typeof(ViveControllers).GetField(f, BindingFlags.NonPublic | BindingFlags.Static);
                field.SetValue(null, f == "kind" ? WandKind.None : false);
            }
            typeof(VRMod).GetField("wandLayout", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        [Fact]
        public void WandsSwitchDefaultsToThePadLayout()
        {
            Fresh();
            // A new session: the wands are the first controllers seen.
            ResetWandDetection();
            // Two Vive wands switch Interact to the lower half of the right pad.
            Controllers("HTC Vive Controller OpenXR", "HTC Vive Controller OpenXR");
            Assert.Equal(PhysicalInput.RightPadDown, BindingActions.ChordOf(BindAction.Interact).Button);
            // Clicking the pad with the stick at y -0.8 presses Interact (6), and at 0.8 Jump (7).
            foreach (var (y, element) in new[] { (-0.8f, 6), (0.8f, 7) })
            {
                Right.SetFeatureValue(CommonUsages.primary2DAxis, new Vector2(0f, y));
                Set(Right, CommonUsages.primary2DAxisClick, true);
                Assert.True(Button(element));
                Set(Right, CommonUsages.primary2DAxisClick, false);
            }
            // After a reset, connecting the default Oculus-named controllers and reloading the
            // bindings puts Interact back on the right A button.
            ResetWandDetection();
            Controllers();
            BindingActions.ReloadAll();
            Assert.Equal(PhysicalInput.RightA, BindingActions.ChordOf(BindAction.Interact).Button);
        }

        private static void EditConfig(string from, string to)
        {
            // Unlike the key-based edit in the hand tests, this replaces the raw text wherever it
            // appears and then waits four one-second frames for the reload.
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace(from, to));
            Engine.Run(4, 1f);
        }

        [Fact]
        public void BindingsFollowConfigEditsAndResetAll()
        {
            Fresh();
            Controllers();
            // The edited line parses into a hold chord on the left trigger.
            EditConfig("Jump = default", "Jump = LeftTrigger hold");
            Assert.Equal(new Chord(PhysicalInput.LeftTrigger, ChordMode.Hold), BindingActions.ChordOf(BindAction.Jump));
            // An invalid value is logged, and Jump falls back to right B.
            EditConfig("Jump = LeftTrigger hold", "Jump = nonsense");
            Assert.True(Logged("'Jump = nonsense' is not a valid binding"));
            Assert.Equal(new Chord(PhysicalInput.RightB), BindingActions.ChordOf(BindAction.Jump));
            // ResetAll writes the Jump line back to default in the file.
            BindingActions.ResetAll();
            Assert.Contains("Jump = default", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void ChordsRoundTripThroughTheirText()
        {
            // A tap, a press with a modifier and a hold each turn into text and parse back equal.
            foreach (var c in new[] { new Chord(PhysicalInput.LeftY, ChordMode.Tap), new Chord(PhysicalInput.RightB, ChordMode.Press, PhysicalInput.LeftX), new Chord(PhysicalInput.LeftTrigger, ChordMode.Hold) })
                Assert.True(Chord.TryParse(c.ToString(), out Chord back) && back.Equals(c), c.ToString());
            // Text fails to parse when it is empty, an unknown word, a number, a modifier with no
            // button, or three inputs.
            foreach (string bad in new[] { "nonsense", "LeftX + ", "5", "LeftX + RightB + RightA", "" })
                Assert.False(Chord.TryParse(bad, out _), bad);
        }

        [Fact]
        public void LeftHandedSwapsTriggersAndGrips()
        {
            Fresh();
            Controllers();
            // With LeftHanded on, the left trigger sets 8, the right trigger's element by default,
            // and not 9. The right grip sets 10, the left grip's element.
            ModConfig.LeftHanded.Value = true;
            Set(Left, CommonUsages.triggerButton, true);
            Assert.True(Button(8));
            Assert.False(Button(9));
            Set(Left, CommonUsages.triggerButton, false);
            Set(Right, CommonUsages.gripButton, true);
            Assert.True(Button(10));
            Set(Right, CommonUsages.gripButton, false);
            ModConfig.LeftHanded.Value = false;
        }

        [Fact]
        public void ConflictsNameSharedChordsButNotTapAndHold()
        {
            Fresh();
            BindingDef jump = BindingActions.Get(BindAction.Jump), ping = BindingActions.Get(BindAction.Ping);
            // Ping is set to right B, the same as Jump, so Jump's conflicts are exactly Ping.
            BindingActions.Set(ping, new Chord(PhysicalInput.RightB));
            Assert.Equal(new[] { ping }, BindingActions.ConflictsWith(jump));
            // Pause conflicts with nothing, as a tap and a hold on the same button are not counted
            // as shared.
            Assert.Empty(BindingActions.ConflictsWith(BindingActions.Get(BindAction.Pause)));
            BindingActions.ResetAll();
        }

        [Fact]
        public void CaptureMakesPressHoldModifierDirectionTapAndTimesOut()
        {
            Fresh();
            Controllers();
            BindingDef jump = BindingActions.Get(BindAction.Jump);
            // Starts listening for Jump, waits two frames, performs the input, waits two more,
            // expects listening to have stopped, and returns Jump's new chord.
            Chord Capture(System.Action act)
            {
                BindingCapture.Begin(jump);
                Engine.Run(2);
                act();
                Engine.Run(2);
                Assert.False(BindingCapture.Listening);
                return jump.Current;
            }
            // Three frames of right B capture a press and forty-five frames capture a hold. The
            // hold is written to the config.
            Assert.Equal(new Chord(PhysicalInput.RightB), Capture(() => { Set(Right, Y, true, 3); Set(Right, Y, false); }));
            Assert.Equal(new Chord(PhysicalInput.RightB, ChordMode.Hold), Capture(() => { Set(Right, Y, true, 45); Set(Right, Y, false); }));
            Assert.Contains("Jump = RightB hold", File.ReadAllText(ConfigPath));
            // Holding left X before right B captures B with X as its modifier.
            Assert.Equal(new Chord(PhysicalInput.RightB, ChordMode.Press, PhysicalInput.LeftX),
                Capture(() => { Set(Left, X, true, 3); Set(Right, Y, true, 3); Set(Right, Y, false); Set(Left, X, false); }));
            // Pushing the right stick up captures the stick direction itself.
            Assert.Equal(new Chord(PhysicalInput.RightStickUp), Capture(() => { Right.SetFeatureValue(CommonUsages.primary2DAxis, Vector2.up); Engine.Step(); }));
            Right.SetFeatureValue(CommonUsages.primary2DAxis, Vector2.zero);
            // A short left Y press is captured as a tap rather than a press.
            Assert.Equal(new Chord(PhysicalInput.LeftY, ChordMode.Tap), Capture(() => { Set(Left, Y, true, 3); Set(Left, Y, false); }));

            // With no input at all, nine one-second frames end the capture and raise Finished.
            bool finished = false;
            BindingCapture.Finished += d => finished = true;
            BindingCapture.Begin(jump);
            Engine.Run(9, 1f);
            Assert.True(finished && !BindingCapture.Listening);
            BindingActions.ResetAll();
        }

        [Fact]
        public void InteractJumpsWhenNothingIsInReach()
        {
            Fresh();
            Controllers();
            var run = new GameObject("Run").AddComponent<Run>();
            CharacterBody body = run.SpawnLocalPlayer("CommandoBody", Vector3.zero);
            // With InteractOrJump on and nothing to interact with, right A presses Jump (7) rather
            // than Interact (6).
            ModConfig.InteractOrJump.Value = true;
            Set(Right, X, true, 2);
            Assert.True(Button(7) && !Button(6));
            // A chest appearing while A is still held does not change the choice made at the
            // press.
            var chest = new GameObject("Chest").AddComponent<PurchaseInteraction>();
            Engine.Step();
            Assert.True(Button(7), "decided once per press");
            Set(Right, X, false);
            // A new press with the chest present gives Interact.
            Set(Right, X, true);
            Assert.True(Button(6) && !Button(7));
            Set(Right, X, false);
            // With the option off, A is Interact whatever is in reach.
            ModConfig.InteractOrJump.Value = false;
            Object.Destroy(chest.gameObject);
            Set(Right, X, true);
            Assert.True(Button(6) && !Button(7));
            Set(Right, X, false);
            Object.Destroy(run.gameObject);
            Engine.Step();
        }

        [Fact]
        public void DroneFlightSteersAndClimbsANonSurvivorFlier()
        {
            Fresh();
            Controllers();
            var run = new GameObject("Run").AddComponent<Run>();
            CharacterBody drone = run.SpawnLocalPlayer("Drone1Body", Vector3.zero);
            // The camera is yawed 90°, the left stick pushed forward and the right grip held. The
            // drone's move vector must point along +x, the camera's forward, and climb in +y,
            // while the grip does not reach element 11.
            LocalUserManager.GetFirstLocalUser().cameraRigController.sceneCam.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Left.SetFeatureValue(CommonUsages.primary2DAxis, new Vector2(0f, 1f));
            Right.SetFeatureValue(CommonUsages.grip, 1f);
            Set(Right, CommonUsages.gripButton, true, 2);
            Vector3 move = drone.inputBank.moveVector;
            Assert.True(move.x > 0.6f && move.y > 0.6f, move.ToString());
            Assert.False(Button(11));

            // Spawning Commando as the local player ends drone flight. The grip reaches 11 again
            // and movement has no vertical part.
            CharacterBody commando = run.SpawnLocalPlayer("CommandoBody", Vector3.zero);
            Engine.Run(2);
            Assert.True(Button(11));
            Assert.Equal(0f, commando.inputBank.moveVector.y);
            // Sticks and grip are released and the run removed so later tests start idle.
            Right.SetFeatureValue(CommonUsages.grip, 0f);
            Set(Right, CommonUsages.gripButton, false);
            Left.SetFeatureValue(CommonUsages.primary2DAxis, Vector2.zero);
            Object.Destroy(run.gameObject);
            Engine.Step();
        }
    }
}
