/*
 * Exercises the VR hands inside the running game. It covers hands following controller poses in
 * the camera rig's space, hand poses read from the config file, aim and skill rays from the
 * dominant hand, and hands rebuilt when a body changes form or model. It also covers debug chords
 * that freeze time or the world or change the body, menu hands with their own camera and laser,
 * and the wrist panel text for key items. Play starts a fresh run with both controllers connected
 * and the local player spawned, and End tears that run down in two frames. Tests that switch on
 * the debug or left-handed options switch them off again before End, since the plug-in and its
 * configuration outlive each test.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ConVar;
using RoR2.Items;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.XR;
using VRMod.Inputs.Bindings;
using Xunit;
using static VRMod.Tests.Host;

namespace VRMod.Tests;

public class HandTests
{
    private static readonly InputFeatureUsage<bool> X = CommonUsages.primaryButton, Y = CommonUsages.secondaryButton;
    /// <summary>
    /// Hand(true) is the left hand and Hand(false) the right.
    /// </summary>
    private static HandController Hand(bool left) => MotionControls.GetHandBySide(left);
    private static LocalUser User => LocalUserManager.GetFirstLocalUser();
    /// <summary>
    /// The text of the first TextMeshPro label on the left hand's small HUD canvas, or null when
    /// there is none. Several tests expect null when the wrist panel shows nothing.
    /// </summary>
    private static string WristText() => Hand(true).smallHud.Canvas.GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text;

    // A run with the local player in the body, its skin loaded and hands built.
    private static (Run, CharacterBody) Play(string body)
    {
        Fresh();
        Controllers();
        var run = new GameObject("Run").AddComponent<Run>();
        CharacterBody b = run.SpawnLocalPlayer(body, Vector3.zero);
        // Five frames let the skin load and the hands build before any test reads them.
        Engine.Run(5);
        return (run, b);
    }

    // The run ends: its masters go, then the body left behind.
    private static void End(Run run)
    {
        // The body is captured before the run goes because it is destroyed separately afterwards.
        // The Unity null check skips a body the test already destroyed.
        CharacterBody body = User.cachedBody;
        Object.Destroy(run.gameObject);
        Engine.Step();
        if (body) Object.Destroy(body.gameObject);
        Engine.Step();
    }

    /// <summary>
    /// Positions must agree within 1e-3 units, and the failure message shows both vectors.
    /// </summary>
    private static void Near(Vector3 a, Vector3 b) => Assert.True((a - b).magnitude < 1e-3f, a + " vs " + b);
    /// <summary>
    /// Rotations must agree within 0.1 degrees, and a failure prints both as Euler angles.
    /// </summary>
    private static void Same(Quaternion a, Quaternion b) => Assert.True(Quaternion.Angle(a, b) < 0.1f, a.eulerAngles + " vs " + b.eulerAngles);

    /// <summary>
    /// Rewrites the "key = from" line in the config file to "key = to", then runs four one-second
    /// frames so the plug-in picks up the changed file. If no line matches exactly, the file is
    /// written back unchanged.
    /// </summary>
    private static void EditConfig(string key, string from, string to)
    {
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace(key + " = " + from, key + " = " + to));
        Engine.Run(4, 1f);
    }

    // Both grips and a stick click, held a few frames as a hand does, then released.
    private static void Chord(InputDevice stick)
    {
        foreach (bool down in new[] { true, false })
        {
            Left.SetFeatureValue(CommonUsages.gripButton, down);
            Right.SetFeatureValue(CommonUsages.gripButton, down);
            stick.SetFeatureValue(CommonUsages.primary2DAxisClick, down);
            // Three frames down and then three up, so the chord is seen as held and then released.
            Engine.Run(3);
        }
    }

    /// <summary>
    /// Sets the tracked position and a rotation built from pitch x and yaw y, with no roll.
    /// </summary>
    private static void Pose(InputDevice d, Vector3 p, float x, float y)
    {
        d.SetFeatureValue(CommonUsages.devicePosition, p);
        d.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.Euler(x, y, 0f));
    }

    /// <summary>
    /// Writes a private static field by reflection, used to reset once-only flags between tests.
    /// </summary>
    private static void SetStatic(System.Type type, string field, object value) => type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    [Fact]
    public void HandsFollowTheControllersInTheRigsTrackingSpace()
    {
        Fresh();
        // Disconnecting the right controller and destroying any existing hands starts the test
        // with no hands. The two frames then confirm that hands are not ready.
        InputDevices.Disconnect(XRNode.RightHand);
        foreach (bool left in new[] { true, false }) if (Hand(left)) Object.Destroy(Hand(left).gameObject);
        Engine.Run(2);
        Assert.False(MotionControls.HandsReady);
        // Play connects both controllers again, after which the hands must be ready.
        var (run, _) = Play("CommandoBody");
        Assert.True(MotionControls.HandsReady);
        Transform rig = User.cameraRigController.transform;
        // The rig is moved to 5,0,2 and turned 90° about Y. The right hand must sit at the rig's
        // transform of the controller's tracked position, with rotation equal to the rig's
        // rotation times the controller's. In other words, controller poses live in the rig's
        // local space.
        rig.SetPositionAndRotation(new Vector3(5f, 0f, 2f), Quaternion.Euler(0f, 90f, 0f));
        Pose(Right, new Vector3(0.2f, 1f, 0.3f), 10f, 20f);
        Engine.Step();
        Near(rig.TransformPoint(new Vector3(0.2f, 1f, 0.3f)), Hand(false).transform.position);
        Same(rig.rotation * Quaternion.Euler(10f, 20f, 0f), Hand(false).transform.rotation);
        // The rig is put back at the origin so later tests see an unrotated rig.
        rig.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        End(run);
    }

    [Fact]
    public void RuntimeHandIsPosedFromBakedValuesAndFollowsConfigEdits()
    {
        var (run, _) = Play("Enforcer2Body");
        // The aligner is the object under the left hand whose local rotation carries the baked
        // pose.
        Transform aligner = Hand(true).hand.GetComponentInChildren<RuntimeHandAligner>().transform;
        // The baked base rotation for this body's left hand. The expected pose is this base times
        // Euler(0, RotY, RotZ), with the config's RotY of -20 and RotZ of 20.
        var rotBase = new Quaternion(0.369519f, 0.671345f, 0.527953f, -0.366084f);
        Same(rotBase * Quaternion.Euler(0f, -20f, 20f), aligner.localRotation);
        // Changing Enforcer2Body_LeftRotY in the file to 45 must re-pose the hand to base ×
        // Euler(0, 45, 20) once the edit is reloaded.
        EditConfig("Enforcer2Body_LeftRotY", "-20", "45");
        Same(rotBase * Quaternion.Euler(0f, 45f, 20f), aligner.localRotation);
        // The edit is reversed so the file holds its default for later tests.
        EditConfig("Enforcer2Body_LeftRotY", "45", "-20");
        End(run);
    }

    [Fact]
    public void AimAndSkillCameraRayFollowTheDominantHand()
    {
        var (run, body) = Play("CommandoBody");
        // The two controllers get different poses, so each hand's muzzle points in a different
        // direction.
        Pose(Left, new Vector3(-0.3f, 1f, 0f), 0f, -60f);
        Pose(Right, Vector3.zero, -30f, 40f);
        foreach (bool leftHanded in new[] { false, true })
        {
            // The new handedness takes one frame to apply. The dominant hand is then the left one
            // when LeftHanded is true.
            ModConfig.LeftHanded.Value = leftHanded;
            Engine.Step();
            Transform muzzle = Hand(leftHanded).muzzle.transform;
            // Both the input bank's aim ray and an entity state's camera aim ray must start at the
            // dominant muzzle and point along its forward.
            foreach (Ray aim in new[] { body.inputBank.GetAimRay(), new BaseState { gameObject = body.gameObject }.GetCameraAimRay().ray })
            {
                Near(muzzle.position, aim.origin);
                Near(muzzle.forward, aim.direction);
            }
        }
        ModConfig.LeftHanded.Value = false;
        End(run);
    }

    [Fact]
    public void ShieldDashAimsAlongTheHandOrTheView()
    {
        var (run, body) = Play("Enforcer2Body");
        Transform cam = User.cameraRigController.sceneCam.transform;
        // The camera is yawed 90° and the right controller posed differently, so the view and hand
        // directions can be told apart.
        cam.localRotation = Quaternion.Euler(0f, 90f, 0f);
        Pose(Right, Vector3.zero, 20f, -45f);
        Engine.Step();
        var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
        var dash = new EntityStates.Enforcer.ProxyShieldDash();
        machine.SetState(dash);
        foreach (bool hand in new[] { true, false })
        {
            // With ControllerMovementDirection on, the dash must aim along the right hand's
            // muzzle, and with it off along the camera's forward. Setting the input bank's aim to
            // straight down first shows that neither case uses the plain aim.
            ModConfig.ControllerMovementDirection.Value = hand;
            body.inputBank.aimDirection = Vector3.down;
            Near(hand ? Hand(false).muzzle.transform.forward : cam.forward, dash.GetAimRay().direction);
        }
        // Once the dash is no longer the machine's state, its GetAimRay falls back to the input
        // bank's downward aim.
        machine.SetState(new GenericCharacterMain());
        Near(Vector3.down, dash.GetAimRay().direction);
        cam.localRotation = Quaternion.identity;
        End(run);
    }

    [Fact]
    public void ReaperFormAndModelSwapsRebuildTheHands()
    {
        var (run, body) = Play("AcolyteBody");
        // Forty frames let the Acolyte body settle before its form is swapped.
        Engine.Run(40);
        var swap = body.GetComponent<AcolyteBodySwapController>();
        foreach (bool reaper in new[] { true, false })
        {
            // The current hand's name is kept to show it survives the first three frames, and form
            // is the body name the rebuilt hand should carry.
            string before = Hand(false).hand.name, form = reaper ? "AcolyteBody_Reaper" : "AcolyteBody";
            Log.Clear();
            if (reaper) swap.SwapBody(); else swap.UnswapBody();
            Engine.Run(3);
            // Within three frames the form change and the view re-anchor are logged, but the hand
            // is still the old one.
            Assert.True(Logged((reaper ? "entered" : "left") + " its Reaper form"));
            Assert.True(Logged("[VR view] Re-anchored for '" + form + "' (" + (reaper ? "Reaper" : "normal") + " form)"));
            Assert.Equal(before, Hand(false).hand.name);
            // After forty more frames the transformation has finished and the right hand is
            // rebuilt under the form's body name.
            Engine.Run(40);
            Assert.True(Logged("transformation finished"));
            Assert.Equal("VRHand " + form + " (right)", Hand(false).hand.name);
        }
        Hand old = Hand(false).hand;
        // Replacing the model transform with a copy must be logged as a model swap and give a new,
        // live hand.
        body.modelLocator.modelTransform = Object.Instantiate(body.modelLocator.modelTransform.gameObject, body.transform).transform;
        Engine.Run(3);
        Assert.True(Logged("swapped model") && Hand(false).hand && Hand(false).hand != old);
        End(run);
    }

    [Fact]
    public void FreezeChordStopsTimeIsRefusedWithOthersAndEndsWithDebugOff()
    {
        var (run, _) = Play("CommandoBody");
        // The freeze and polymorph chords only act with runtime hands debug on.
        ModConfig.RuntimeHandsDebug.Value = true;
        // Both grips plus the left stick click stop time (timeScale 0) and show FROZEN on the
        // wrist. The same chord resumes time and clears the wrist text.
        Chord(Left);
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("FROZEN", WristText());
        Chord(Left);
        Assert.Equal(1f, Time.timeScale);
        Assert.Null(WristText());
        // With another NetworkUser present the chord is refused and a message is logged.
        var other = new GameObject("Other player").AddComponent<NetworkUser>();
        Chord(Left);
        Assert.Equal(1f, Time.timeScale);
        Assert.True(Logged("only available when you are the only player"));
        // With the other player gone the chord freezes again, and turning debug off must restore
        // normal time without a second chord.
        Object.Destroy(other.gameObject);
        Engine.Step();
        Chord(Left);
        ModConfig.RuntimeHandsDebug.Value = false;
        Engine.Step();
        Assert.Equal(1f, Time.timeScale);
        End(run);
    }

    [Fact]
    public void WorldFreezeStopsEnemiesAndGuardsThePlayerUntilResumed()
    {
        var (run, body) = Play("CommandoBody");
        // With FreezeKeepsCharacter on, the chord freezes the world instead of time, as the
        // timeScale of 1 below shows.
        ModConfig.RuntimeHandsDebug.Value = ModConfig.FreezeKeepsCharacter.Value = true;
        // An enemy master under the run, with a combat director and AI, spawns a drone body. Its
        // input bank is given forward movement and a held primary skill.
        var enemy = new GameObject("Enemy master", typeof(CombatDirector), typeof(CharacterMaster), typeof(BaseAI));
        enemy.transform.SetParent(run.transform);
        var (director, ai) = (enemy.GetComponent<CombatDirector>(), enemy.GetComponent<BaseAI>());
        enemy.GetComponent<CharacterMaster>().bodyPrefab = BodyCatalog.FindBodyPrefab("Drone1Body");
        InputBankTest input = enemy.GetComponent<CharacterMaster>().SpawnBody(Vector3.one, Quaternion.identity).inputBank;
        input.moveVector = Vector3.forward;
        input.skill1.PushState(true);
        Chord(Left);
        // Freezing disables the director and AI, releases the skill, zeroes movement and puts the
        // player in god mode, while time keeps running at 1.
        Assert.False(director.enabled || ai.enabled || input.skill1.down);
        Assert.Equal((Vector3.zero, true, 1f), (input.moveVector, body.healthComponent.godMode, Time.timeScale));
        Assert.Contains("world", WristText());
        Chord(Left);
        // Resuming re-enables the director and AI and removes god mode.
        Assert.True(director.enabled && ai.enabled && !body.healthComponent.godMode);
        ModConfig.RuntimeHandsDebug.Value = ModConfig.FreezeKeepsCharacter.Value = false;
        Object.Destroy(input.gameObject);
        End(run);
    }

    [Fact]
    public void PolymorphChordChangesTheBodyOrTheAcolytesFormOnlyAsHost()
    {
        var (run, _) = Play("CommandoBody");
        ModConfig.RuntimeHandsDebug.Value = true;
        // Each right-stick chord toggles between the polymorph Lemurian body and Commando, shown
        // by the body's clone name.
        foreach (string name in new[] { "PolymorphLemurianBody", "CommandoBody" })
        {
            Chord(Right);
            Assert.Equal(name + "(Clone)", User.cachedBody.name);
        }
        // With the network server inactive, as for a client, the chord changes nothing.
        NetworkServer.active = false;
        Chord(Right);
        NetworkServer.active = true;
        Assert.Equal("CommandoBody(Clone)", User.cachedBody.name);
        // As an Acolyte the same chord toggles Reaper form instead, first into it and then back
        // out.
        User.cachedMaster.TransformBody("AcolyteBody");
        Engine.Run(3);
        var swap = User.cachedBody.GetComponent<AcolyteBodySwapController>();
        foreach (bool reaper in new[] { true, false })
        {
            Chord(Right);
            Assert.Equal(reaper, swap.isReaperForm);
        }
        ModConfig.RuntimeHandsDebug.Value = false;
        End(run);
    }

    [Fact]
    public void InfiniteSoulIsTurnedOnOnceAnAcolyteAppearsWhileDebugging()
    {
        // The game's private infinite-soul console variable is read by reflection and cleared. The
        // mapping mode's infiniteSoulSet flag is reset so it can be set again in this test.
        var soul = (BoolConVar)typeof(AcolyteFormController).GetField("cvInfiniteSoul", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        soul.SetBool(false);
        SetStatic(typeof(MappingMode), "infiniteSoulSet", false);
        var (run, _) = Play("AcolyteBody");
        // Without debug, an Acolyte alone does not switch it on.
        Assert.False(soul.value);
        ModConfig.RuntimeHandsDebug.Value = true;
        // With debug on, changing to Commando leaves it off and changing to Acolyte turns it on.
        foreach (string body in new[] { "CommandoBody", "AcolyteBody" })
        {
            User.cachedMaster.TransformBody(body);
            Engine.Run(3);
            Assert.Equal(body == "AcolyteBody", soul.value);
        }
        ModConfig.RuntimeHandsDebug.Value = false;
        soul.SetBool(false);
        End(run);
    }

    [Fact]
    public void MenuHandsAreTheReapersHandsWithTheirOwnCameraAndLaser()
    {
        Fresh();
        Controllers();
        // A menu camera rig that leaves layer 31 undrawn; the layer is chosen again for it.
        CameraRigController old = User.cameraRigController, rig = new GameObject("Rig").AddComponent<CameraRigController>();
        rig.sceneCam.cullingMask &= ~(1 << 31);
        SetStatic(typeof(MenuHandsCamera), "layerChosen", false);
        // Making the new rig the local user's rig, with no body, brings up the menu hands, and
        // five frames let them build.
        User.cameraRigController = rig;
        Engine.Run(5);
        Hand right = Hand(false).hand;
        GameObject mirror = Hand(true).mirror;
        // Menu hands use the Acolyte Reaper hands, built from a source object showing the Reaper
        // form with the Acolyte form hidden.
        Assert.Equal("VRHand MenuHands_AcolyteReaper (right)", right.name);
        Transform source = GameObject.Find("VRMenuHandsSource (Acolyte Reaper)").transform;
        Assert.True(source.Find("ReaperForm").gameObject.activeSelf && !source.Find("AcolyteForm").gameObject.activeSelf);
        // The left hand's mirror is a copy flipped by a negative x scale.
        Assert.True(mirror.transform.localScale.x < 0f);
        // Every part of the right hand and the mirror is on layer 31, the layer the rig's scene
        // camera no longer draws.
        Assert.All(right.GetComponentsInChildren<Transform>().Concat(mirror.GetComponentsInChildren<Transform>()), t => Assert.Equal(31, t.gameObject.layer));
        // One child camera draws only layer 31, and its higher depth makes it render after the UI
        // camera.
        Camera hands = rig.sceneCam.GetComponentsInChildren<Camera>().Single(c => c.name == "VRMod MenuHandsCamera");
        Assert.True(hands.depth > rig.uiCam.depth && hands.cullingMask == 1 << 31);
        _ = Hand(false).uiRay;
        // After the laser yaw is set to 30 in the config, the right laser points 30° and the left
        // -30° about the hand's Y axis from the hand's forward.
        EditConfig("MenuHands_AcolyteReaper_LaserRotY", "0", "30");
        foreach (bool left in new[] { false, true })
            Near(Hand(left).transform.rotation * Quaternion.Euler(0f, left ? -30f : 30f, 0f) * Vector3.forward, Hand(left).uiRay.direction);
        EditConfig("MenuHands_AcolyteReaper_LaserRotY", "30", "0");
        // The old rig is restored before the test rig is destroyed, one frame apart.
        User.cameraRigController = old;
        Engine.Step();
        Object.Destroy(rig.gameObject);
        Engine.Step();
    }

    [Fact]
    public void KeyItemPanelShowsTheItemItsPageAndFlashes()
    {
        var (run, body) = Play("CommandoBody");
        // A key item slot tied to a cursed book holding one page, spell 0 with 3 uses.
        var slot = body.gameObject.AddComponent<KeyItemSlot>();
        var book = body.gameObject.AddComponent<CursedBookBodyBehavior>();
        book.pages.Add(new CursedBookSpellSlot { spellIndex = 0, uses = 3 });
        slot.bodyBehavior = book;
        slot.keyItem = 0;
        // Holding left X shows the key item panel with the item's name, its ready state, the page
        // and the binding hint.
        Set(Left, X, true);
        Assert.Equal("<b>Hallowed Concepts</b>  <color=#90ff90>ready</color>\n<size=85%>Page: <color=#ffffff>Fireball ×3</color></size>\n<size=80%>"
            + BindingResolver.KeyItemHint() + "</size>", WristText());
        // A cooldown changes the state to recharging, and a disabled slot to disabled.
        book.cooldown = 1f;
        Engine.Step();
        Assert.Contains("recharging", WristText());
        slot.isDisabled = true;
        Engine.Step();
        Assert.Contains("disabled", WristText());
        // Right B with X held uses the key item, which the wrist reports.
        Set(Right, Y, true);
        Assert.Contains("Used Hallowed Concepts", WristText());
        Set(Right, Y, false);
        // The right stick pushed right or left with X held shows a next or previous element arrow
        // beside the page.
        foreach (var (x, note) in new[] { (1f, "Element  ►"), (-1f, "◄  Element") })
        {
            Right.SetFeatureValue(CommonUsages.primary2DAxis, new Vector2(x, 0f));
            Engine.Step();
            Assert.Contains(note + "   <color=#ffffff>Fireball ×3", WristText());
            Right.SetFeatureValue(CommonUsages.primary2DAxis, Vector2.zero);
            Engine.Step();
        }
        Set(Left, X, false);
        End(run);
    }

    [Fact]
    public void OpenPickerPanelsCountUntilClosed()
    {
        Fresh();
        // Each picker panel type counts as open while its object is active, stops counting when
        // deactivated, and is gone one frame after being destroyed.
        foreach (System.Type panel in new[] { typeof(PickupPickerPanel), typeof(DroneScrapperPickerPanel), typeof(RemoteOperationDronePickerPanel) })
        {
            var go = new GameObject("Picker", panel);
            Assert.True(MenuPickerTracker.AnyOpen, panel.Name);
            go.SetActive(false);
            Assert.False(MenuPickerTracker.AnyOpen, panel.Name);
            go.SetActive(true);
            Assert.True(MenuPickerTracker.AnyOpen, panel.Name);
            Object.Destroy(go);
            Engine.Step();
            Assert.False(MenuPickerTracker.AnyOpen, panel.Name);
        }
    }

    [Fact]
    public void MenuHandsComeBackWhenTheBodyIsGone()
    {
        var (run, body) = Play("CommandoBody");
        // With the body destroyed, the menu hands return within three frames.
        Object.Destroy(body.gameObject);
        Engine.Run(3);
        Assert.Equal("VRHand MenuHands_AcolyteReaper (right)", Hand(false).hand?.name);
        End(run);
    }

    [Fact]
    public void KeyItemFlashGoesAfterItsTime()
    {
        var (run, body) = Play("CommandoBody");
        body.gameObject.AddComponent<KeyItemSlot>().keyItem = 0;
        // Using the key item and then releasing everything, three one-second frames later the
        // wrist panel shows nothing.
        Set(Left, X, true);
        Set(Right, Y, true);
        Set(Right, Y, false);
        Set(Left, X, false);
        Engine.Run(3, 1f);
        Assert.Null(WristText());
        End(run);
    }
}
