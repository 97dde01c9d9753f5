/*
 * Tests for the VR menus, driving the mod through simulated game objects and XR devices supplied
 * by Host. Each test builds its own camera rig, screen canvases and widgets. It then moves the
 * head with Look or the controllers with Point and Press, steps the engine, and checks what the
 * mod selected, moved, scrolled or wrote. Every canvas made by Screen is recorded in made, so
 * Dispose can tear it down along with the rig, the cursor state and the three options the tests
 * change. Look and the helpers built on it need cam, so Rig or Menu must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using Xunit;
using static UnityEngine.RenderMode;
using static VRMod.Tests.Host;
using Object = UnityEngine.Object;

namespace VRMod.Tests;

// The menus in VR. Each test plays the game's part (camera rig, screens and widgets, head and
// controllers); Dispose removes what it made and restores the options.
public class MenuTests : IDisposable
{
    /// <summary>
    /// Shorthand for the two controller buttons the tests press: A (primary) confirms by gaze,
    /// Trigger moves or uses the laser.
    /// </summary>
    static readonly InputFeatureUsage<bool> A = CommonUsages.primaryButton, Trigger = CommonUsages.triggerButton;
    /// <summary>
    /// Read again on every use, so it follows whatever event system the first local user has at
    /// that moment.
    /// </summary>
    static MPEventSystem Es => LocalUserManager.GetFirstLocalUser().eventSystem;
    static GameObject Selected => Es.currentSelectedGameObject;
    /// <summary>
    /// Canvases created through Screen; child widgets go with them when Dispose destroys each one.
    /// </summary>
    readonly List<GameObject> made = new List<GameObject>();
    /// <summary>
    /// The current rig's UI camera, or null after Rig(false); Look turns it, so it must be set
    /// before any Look.
    /// </summary>
    Camera cam;

    public void Dispose()
    {
        made.ForEach(Object.DestroyImmediate);
        // A test that loaded the eclipse scene is sent back to the title scene so the next test
        // starts there.
        if (Engine.ActiveScene == "eclipseworld") Engine.LoadScene("title");
        Rig(false);
        // Closes the cursor that Menu opened, so later tests start with no menu considered open.
        Es.cursorOpenerCount = 0;
        Es.SetSelectedGameObject(null);
        // GazeSelection, ItemHints and WristChatNoFade are the options these tests switch off; all
        // three go back to true here.
        ModConfig.GazeSelection.Value = ModConfig.ItemHints.Value = ModConfig.WristChatNoFade.Value = true;
        Engine.Step();
    }

    // The local user's camera rig; earlier ones go, as with their scene.
    CameraRigController Rig(bool make = true)
    {
        // The list is copied first because destroying a rig can take it out of the list being
        // walked.
        foreach (var r in CameraRigController.readOnlyInstancesList.ToArray()) Object.DestroyImmediate(r.gameObject);
        var rig = make ? new GameObject("Rig").AddComponent<CameraRigController>() : null;
        LocalUserManager.GetFirstLocalUser().cameraRigController = rig;
        // cam follows the new rig's uiCam, or becomes null when no rig is made.
        cam = rig?.uiCam;
        return rig;
    }

    // A screen-space canvas with the screen's controllers.
    RectTransform Screen(string name, params Type[] parts)
    {
        // A new Canvas starts as a screen-space overlay; the tests check whether the mod turns it
        // into a world-space panel.
        var go = new GameObject(name, typeof(RectTransform), typeof(Canvas));
        made.Add(go);
        // These controller components mark the kind of screen, which decides whether the mod moves
        // the canvas into world space.
        foreach (Type t in parts) go.AddComponent(t);
        return (RectTransform)go.transform;
    }

    // A new rig, the controllers if asked for, and an open main menu.
    RectTransform Menu(bool controllers = false, bool gaze = true)
    {
        Fresh();
        // Controllers come before Rig, so the rig is made with the hands already present.
        if (controllers) Controllers();
        Rig();
        ModConfig.GazeSelection.Value = gaze;
        // One cursor opener marks a menu as open, as the game does while a menu shows its cursor.
        Es.cursorOpenerCount = 1;
        return Screen("Main", typeof(MainMenuController));
    }

    // w×h at (x, y) in the parent's units.
    static RectTransform Rect(Component parent, float x, float y, float w, float h, string name = "Rect")
    {
        // The position is the rect's centre relative to the parent's pivot, in the parent's local
        // units (0.0015 m each once a screen is in world space).
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent.transform, false);
        (rt.sizeDelta, rt.localPosition) = (new Vector2(w, h), new Vector3(x, y, 0));
        return rt;
    }

    /// <summary>
    /// The new object is named after the component type, and the size defaults to 200×100.
    /// </summary>
    static T Add<T>(Component parent, float x, float y, float w = 200, float h = 100) where T : Component =>
        Rect(parent, x, y, w, h, typeof(T).Name).gameObject.AddComponent<T>();

    // The head turns to the point, then dt passes.
    void Look(Vector3 at, float dt = 0.2f) { cam.transform.rotation = Quaternion.LookRotation(at - cam.transform.position); Engine.Step(dt); }

    void Look(Component c, float dt = 0.2f) => Look(c.transform.position, dt);

    /// <summary>
    /// Returns an empty string when the camera has no gaze text child, or when that child is
    /// hidden.
    /// </summary>
    string FocusText => cam.transform.Find("VRMod GazeText") is Transform t && t.gameObject.activeSelf ? t.GetComponentInChildren<TextMeshProUGUI>().text : "";

    /// <summary>
    /// Title and body are regular expressions, and any text may sit between the title and the line
    /// break.
    /// </summary>
    void Shows(Component c, string title, string body) { Look(c); Assert.Matches(title + ".*\n" + body, FocusText); }

    /// <summary>
    /// One press and release within the same step.
    /// </summary>
    static void Press(InputDevice device, InputFeatureUsage<bool> usage) { Set(device, usage, true); Set(device, usage, false); }

    /// <summary>
    /// Clicking by gaze: the head turns to the widget, then the right controller presses A.
    /// </summary>
    void Click(Component c) { Look(c); Press(Right, A); }

    /// <summary>
    /// Sets the hand's tracked position in metres; the laser tests depend on this.
    /// </summary>
    static void Point(InputDevice hand, float x, float y, float z = 0) => hand.SetFeatureValue(CommonUsages.devicePosition, new Vector3(x, y, z));

    // A vertical list: a 300×400 viewport over 1200 of content with twelve rows, scrolled half way.
    static ScrollRect List(Component parent)
    {
        var scroll = Add<ScrollRect>(parent, 0, 0, 300, 400);
        scroll.viewport = Rect(scroll, 0, 0, 300, 400);
        scroll.viewport.gameObject.AddComponent<RectMask2D>();
        scroll.content = Rect(scroll.viewport, 0, 0, 300, 1200);
        // Content is pinned to the viewport top, so row i's centre is 50 + 100·i units below it:
        // row 0 spans 5 to 95 down, leaving a 10-unit gap between rows.
        scroll.content.anchorMin = scroll.content.anchorMax = scroll.content.pivot = new Vector2(0.5f, 1);
        for (int i = 0; i < 12; i++) Rect(scroll.content, 0, -50 - 100 * i, 280, 90, "Row").gameObject.AddComponent<MPButton>();
        // The scrollable range is 1200 − 400 = 800 units, so 0.5 places the content 400 units from
        // either end.
        scroll.verticalNormalizedPosition = 0.5f;
        // One step lets the layout place the content before the test measures anything.
        Engine.Step();
        return scroll;
    }

    [Fact]
    public void ScreensMoveToWorldSpaceBeforeTheUICamerasYaw()
    {
        Fresh();
        // The rig is moved and turned 90° about the vertical axis, so its forward direction is +x.
        Rig().transform.SetPositionAndRotation(new Vector3(1, 0, 0), Quaternion.Euler(0, 90, 0));
        // The head pitch must not tilt the screens: they take only the rig's yaw, and sit 2.5 m
        // ahead at (3.5, 0, 0).
        cam.transform.localRotation = Quaternion.Euler(30, 0, 0);
        var pause = Screen("Pause", typeof(PauseScreenController));
        var settings = Rect(pause, 0, 0, 800, 600, "SettingsPanel");
        var report = Screen("Report");
        // The report canvas has no controller of its own; the panel controller on its child is
        // what marks it.
        Add<GameEndReportPanelController>(report, 0, 0);
        var screens = new[] { Screen("Main", typeof(MainMenuController)), Screen("Lobby", typeof(CharacterSelectController)), pause, report };
        var other = Screen("Other").GetComponent<Canvas>();
        Engine.Step();
        foreach (var s in screens)
        {
            var c = s.GetComponent<Canvas>();
            // At 0.0015 m per unit a 1920×1080 screen is 2.88 m wide; 5 is Unity's built-in UI
            // layer.
            Assert.Equal((WorldSpace, cam, new Vector2(1920, 1080), 0.0015f, 5), (c.renderMode, c.worldCamera, s.sizeDelta, s.localScale.x, s.gameObject.layer));
            Assert.True(Vector3.Distance(s.position, new Vector3(3.5f, 0, 0)) < 1e-4f && Quaternion.Angle(s.rotation, Quaternion.Euler(0, 90, 0)) < 0.01f, s.name);
        }
        // A child rect takes its screen's layer, while a canvas with no screen controller stays an
        // overlay.
        Assert.Equal((5, ScreenSpaceOverlay), (settings.gameObject.layer, other.renderMode));
    }

    [Fact]
    public void GazeSelectsTheSmallerOfATieKeepsItNearAndWaits012s()
    {
        var menu = Menu();
        var panel = Add<MPButton>(menu, 0, 0, 600, 400);
        var small = Add<MPButton>(menu, 0, 0);
        // This puts both buttons under the gaze, and the smaller of the two must win.
        small.transform.localPosition = new Vector3(0, 0, 3); // 4.5 mm behind the panel
        var side = Add<MPButton>(menu, 500, 0);
        Engine.Step();
        Look(small);
        Engine.Step();
        Assert.Same(small, Es.currentSelectedButton); // selected, and the game's validation kept it
        // 125 is 25 past small's right edge at 100, less than 15 % of its 200 width (30), so small
        // stays selected; at 135 it is 35 past, and panel takes over.
        Look(menu.TransformPoint(new Vector3(125, 0, 0))); // 25 past its edge: inside 15 %
        Assert.Same(small.gameObject, Selected);
        Look(menu.TransformPoint(new Vector3(135, 0, 0)));
        Assert.Same(panel.gameObject, Selected);
        // Three 0.05 s looks: after 0.1 s the selection has not moved; only after 0.15 s, past the
        // 0.12 s wait, does it change.
        Look(side, 0.05f);
        Look(side, 0.05f);
        Assert.Same(panel.gameObject, Selected);
        Look(side, 0.05f);
        Assert.Same(side.gameObject, Selected);
        // The gaze dot is placed at the depth of the hit, here the side button's distance from the
        // origin.
        Assert.Equal(side.transform.position.magnitude, cam.transform.Find("VRMod GazeDot").localPosition.z, 3);
    }

    [Fact]
    public void FocusTextNamesThePickupDroneOrTooltip()
    {
        var menu = Menu();
        var prefab = Add<MPButton>(menu, 0, 0, 150).gameObject;
        // The inactive prefab serves only as the template the allocators clone.
        prefab.SetActive(false);
        UIElementAllocator<MPButton> Allocator(Component panel) => new((RectTransform)panel.transform, prefab);
        var (picker, scrapper) = (Add<PickupPickerPanel>(menu, -400, 0, 400, 400), Add<DroneScrapperPickerPanel>(menu, 400, 0, 400, 400));
        (picker.buttonAllocator, scrapper.buttonAllocator) = (Allocator(picker), Allocator(scrapper));
        picker.SetPickupOptions(new[] { 0, 1 }.Select(i => new PickupPickerPanel.Option { pickup = new UniquePickup { pickupIndex = new PickupIndex(i) } }).ToArray());
        var choices = picker.buttonAllocator.elements;
        // Moves the second choice down 150 so the two pickup buttons no longer overlap under the
        // gaze.
        choices[1].transform.localPosition = new Vector3(0, -150, 0);
        scrapper.SetPickupOptions(new[] { new DroneScrapperPickerPanel.Option { droneIndex = 0 } });
        var back = Add<MPButton>(menu, 0, 300);
        // The tooltip sits on a 10×10 child of the button, so the focus text has to come from
        // inside the button.
        var tip = Add<TooltipProvider>(back, 0, 0, 10, 10);
        (tip.titleToken, tip.bodyToken) = ("Back", "To the lobby");
        Engine.Step();
        Shows(choices[0], "Syringe", "Attack speed");
        Shows(choices[1], "Fuel Array", "Blasts");
        Shows(scrapper.buttonAllocator.elements[0], "Gunner Drone", "Shoots");
        Shows(back, "Back", "To the lobby");
    }

    [Fact]
    public void LaserMovesToTheOtherHandsTriggerAndClicks()
    {
        // Gaze is off, so the laser alone selects; the button at 0 that the head faces must stay
        // unselected.
        var menu = Menu(controllers: true, gaze: false);
        var car = Add<CarouselController>(menu, -200, 0);
        (car.choices, car.selectionIndex) = (new string[4], 1);
        var (right, left) = (Add<MPButton>(menu, 200, 0), Add<MPButton>(car, 0, 0));
        Add<MPButton>(menu, 0, 0); // ahead of the head
        int clicks = 0;
        right.onClick.AddListener(() => clicks++);
        left.disableGamepadClick = true; // stepped by GazeSelect's press alone
        left.onClick.AddListener(() => car.MoveCarousel(1));
        Point(Right, 0.3f, 0);
        Point(Left, -0.3f, 0);
        // Two steps let the right-hand laser settle on the right button.
        Engine.Run(2, 0.2f);
        Assert.Same(right.gameObject, Selected);
        // The first trigger press on the other hand only moves the laser there and selects left;
        // it does not click right.
        Press(Left, Trigger);
        Assert.Equal((true, left.gameObject, 0), (GazeSelect.LaserLeft, Selected, clicks));
        // The second press uses the left button, stepping the carousel from 1 to 2.
        Press(Left, Trigger);
        Assert.Equal((0, 2), (clicks, car.selectionIndex));
        // Pitching the left hand 90° upward aims the laser at nothing, which clears the selection.
        Left.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.Euler(-90, 0, 0));
        Engine.Step(0.2f);
        Assert.Null(Selected);
        // Switching back to the right hand takes one press, and only the next press clicks, so
        // clicks reaches 1 only once.
        Press(Right, Trigger);
        Assert.False(GazeSelect.LaserLeft);
        Press(Right, Trigger);
        Assert.Equal(1, clicks);
    }

    [Fact]
    public void LobbyAVotesCyclesStepsTogglesAndClicks()
    {
        var lobby = Menu(controllers: true);
        var rule = new RuleDef();
        for (int i = 0; i < 3; i++) rule.choices.Add(new RuleChoiceDef { ruleDef = rule });
        var vote = Add<RuleChoiceController>(lobby, -600, 200);
        var voteButton = Add<MPButton>(vote, 0, 0);
        // The summary button's parent is named like the game's vote-results grid, which is how it
        // is told apart from a voting choice.
        var summary = Add<MPButton>(Rect(lobby, -300, 200, 200, 100, "VoteResultGridContainer"), 0, 0);
        var summaryRule = summary.gameObject.AddComponent<RuleChoiceController>();
        (vote.choiceDef, summaryRule.choiceDef, voteButton.disallowSelection) = (rule.choices[0], rule.choices[0], true);
        CarouselController Carousel(float x, int n, out MPButton b)
        {
            var car = Add<CarouselController>(lobby, x, 200);
            (car.choices, car.selectionIndex, b) = (new string[n], n - 2, Add<MPButton>(car, 0, 0));
            return car;
        }
        var (three, two) = (Carousel(0, 3, out MPButton threeButton), Carousel(300, 2, out MPButton twoButton));
        var plain = Add<MPButton>(lobby, 600, 200);
        threeButton.disableGamepadClick = plain.disableGamepadClick = true;
        int clicks = 0;
        plain.onClick.AddListener(() => clicks++);
        Engine.Step();
        Click(voteButton);
        Assert.Equal((1, false), (vote.votes, vote.canVote));
        // Clicking the summary steps its choice on to choices[1] without voting or cycling
        // options.
        Click(summary);
        Assert.Equal((rule.choices[1], false, false), (summaryRule.choiceDef, summaryRule.canVote, summaryRule.cycleThroughOptions));
        Click(threeButton);
        Assert.Equal(2, three.selectionIndex);
        // A second A press wraps the three-choice carousel from 2 back to 0.
        Press(Right, A);
        Assert.Equal(0, three.selectionIndex);
        // The two-choice carousel still reads 0 right after the press and flips to 1 only on the
        // next step.
        Click(twoButton);
        Assert.Equal(0, two.selectionIndex);
        Engine.Step();
        Assert.Equal(1, two.selectionIndex);
        Click(plain);
        // A button with gamepad clicks disabled still clicks exactly once per A press.
        Assert.Equal(1, clicks);
    }

    // How far looking at height v (0 to 1) of the list's viewport for 0.1 s scrolls it.
    float Scrolled(ScrollRect scroll, float v)
    {
        float before = scroll.verticalNormalizedPosition;
        // The viewport is 400 tall and centred, so v maps to 400·v − 200: 0.9 gives 160, 0.05
        // gives −180, and 1.2 gives 280, which is above the list.
        Look(scroll.viewport.TransformPoint(new Vector3(0, 400 * v - 200, 0)), 0.1f);
        return scroll.verticalNormalizedPosition - before;
    }

    [Fact]
    public void LookingNearAListsEdgeScrollsItFasterNearer()
    {
        var scroll = List(Menu());
        scroll.gameObject.AddComponent<ScrollToSelection>();
        // This first look only brings the head into the list; the change it causes is not checked.
        Scrolled(scroll, 0.6f);
        Assert.Equal((0f, 0f), (Scrolled(scroll, 0.6f), Scrolled(scroll, 1.2f))); // neither the edge, above the list nor ScrollToSelection moves it
        float near = Scrolled(scroll, 0.9f), nearer = Scrolled(scroll, 0.98f), bottom = Scrolled(scroll, 0.05f);
        // A positive change scrolls toward the top and a negative one toward the bottom; the
        // nearer look at 0.98 must scroll more than 1.5 times as fast as the look at 0.9.
        Assert.True(near > 0.01f && nearer > 1.5f * near && bottom < -0.01f, $"{near} {nearer} {bottom}");
    }

    [Fact]
    public void ItemHintsOnScoreboardWristAndRunReport()
    {
        var hud = Menu(controllers: true, gaze: false).gameObject.AddComponent<HUD>();
        // No cursor is open here, as during play, so the hints must work without a menu.
        Es.cursorOpenerCount = 0;
        Point(Left, 0, -0.05f, 0.5f);
        TooltipProvider Icon(Component parent, float x, string name)
        {
            var tip = Add<TooltipProvider>(parent, x, 0, 64, 64);
            (tip.gameObject.AddComponent<ItemIcon>().tooltipProvider, tip.titleToken, tip.bodyToken) = (tip, name, "About " + name);
            return tip;
        }
        (hud.cameraRigController, hud.scoreboardPanel) = (LocalUserManager.GetFirstLocalUser().cameraRigController, Rect(hud, 0, 0, 800, 600).gameObject);
        var board = Icon(hud.scoreboardPanel.transform, 100, "Syringe");
        hud.itemInventoryDisplay = Add<ItemInventoryDisplay>(hud, 0, -400, 400, 100);
        var worn = Icon(hud.itemInventoryDisplay, 0, "Hoof");
        Engine.Step();
        Shows(board, "Syringe", "About Syringe");
        hud.scoreboardPanel.SetActive(false);
        // Once the scoreboard is hidden, the inventory display is found on the wrist canvas:
        // worn's parent is the display, and the display's parent is that canvas.
        Assert.Same(MotionControls.GetHandBySide(true).smallHud.Canvas.transform, worn.transform.parent.parent);
        Shows(worn, "Hoof", "About Hoof");
        var won = Icon(Screen("Report", typeof(GameEndReportPanelController)), 600, "Steak");
        // Half a second lets the mod convert the report screen before the gaze is checked on it.
        Engine.Step(0.5f);
        Shows(won, "Steak", "About Steak");
        ModConfig.ItemHints.Value = false;
        Look(won);
        // With ItemHints off, the focus text stays empty even while looking at an icon.
        Assert.Equal("", FocusText);
    }

    [Fact]
    public void KeyboardTypesByGazeAndAAndEnterSubmits()
    {
        var field = Add<TMP_InputField>(Menu(controllers: true), 0, 0, 400, 80);
        string submitted = null;
        field.onSubmit.AddListener(t => submitted = t);
        Engine.Step();
        Look(field);
        // One more step after the gaze has settled opens the keyboard.
        Engine.Step();
        Assert.True(VRKeyboard.IsOpen);
        var keys = GameObject.Find("VRMod Keyboard").transform;
        // Each key is a child named after its label and is clicked by gaze plus A; Enter both
        // submits and closes the keyboard.
        foreach (string k in new[] { "h", "i", "Enter" }) Click(keys.Find(k));
        Assert.Equal(("hi", "hi", false), (field.text, submitted, VRKeyboard.IsOpen));
    }

    [Fact]
    public void LaserTriggerDragsAListAndPausesSelection()
    {
        var menu = Menu(controllers: true, gaze: false);
        var (scroll, beside) = (List(menu), Add<MPButton>(menu, 300, 0));
        Point(Right, 0, 0.06f);
        Engine.Run(2, 0.2f);
        // The trigger is held down over the list, and the drag starts from this point.
        Set(Right, Trigger, true, 2);
        Point(Right, 0, 0.105f); // 30 units up
        Engine.Run(2, 0.2f);
        // 30 units out of the 800-unit scroll range moves 0.5 down by 0.0375.
        Assert.Equal(0.5f - 30f / 800, scroll.verticalNormalizedPosition, 1e-4);
        // With the trigger still held, the laser points away from the list, yet the drag continues
        // and the button beside it stays unselected.
        Point(Right, 0.45f, 0);
        Engine.Run(2, 0.2f);
        Assert.True(LaserDrag.Dragging);
        Assert.NotSame(beside.gameObject, Selected);
        Set(Right, Trigger, false, 2);
        Assert.False(LaserDrag.Dragging);
    }

    [Fact]
    public void ModeScreensMoveOnceTheUICameraIsThere()
    {
        Fresh();
        Engine.LoadScene("eclipseworld");
        var extra = Screen("Extra");
        Add<MPButton>(extra, 0, 0);
        var canvases = new[] { Screen("Eclipse", typeof(EclipseRunScreenController)), extra, Screen("Info") }.Select(s => s.GetComponent<Canvas>()).ToArray();
        // With no rig yet there is no UI camera, so the eclipse screen has to stay an overlay and
        // the wait is logged.
        Engine.Run(2, 0.5f);
        Assert.Equal(ScreenSpaceOverlay, canvases[0].renderMode);
        Assert.True(Logged("(EclipseRunScreenController), UI camera NOT ready yet"));
        Rig();
        Engine.Step(0.5f);
        // Once the camera exists, the eclipse screen and the canvas holding a button both move,
        // while a canvas with neither stays an overlay.
        Assert.Equal(new[] { WorldSpace, WorldSpace, ScreenSpaceOverlay }, canvases.Select(c => c.renderMode));
        Add<MPButton>(Screen("Later"), 0, 0); // its conversion makes the third dump: no late one after it
        Engine.Run(20, 0.5f);
        // Twenty more steps add no extra dump beyond the three conversions.
        Assert.Equal(3, Log.Count(l => l.Contains("[VR menu dump]")));
    }

    [Fact]
    public void WristChatIsTallNeverFadesAndDoesNotScroll()
    {
        var hud = Menu(controllers: true).gameObject.AddComponent<HUD>();
        hud.itemInventoryDisplay = Add<ItemInventoryDisplay>(hud, 0, -400);
        var cluster = Rect(hud, 0, 0, 400, 300);
        var chat = Add<ChatBox>(cluster, 0, 0, 400, 300);
        (chat.fadeGroup, chat.standardChatboxRect, chat.expandedChatboxRect) = (chat.gameObject.AddComponent<CanvasGroup>(), Rect(chat, 0, 0, 400, 100), Rect(chat, 0, 0, 400, 300));
        // The expanded rect reaches twice the chat's height, and the wrist copies this to the
        // standard rect (anchorMax.y of 2).
        chat.expandedChatboxRect.anchorMax = new Vector2(0.5f, 2);
        (chat.messagesText, chat.scrollRect) = (Add<TMP_InputField>(chat, 0, 0), Add<ScrollRect>(chat, 0, 0));
        chat.scrollRect.content = Rect(chat.scrollRect, 0, 0, 200, 500);
        // Over ten steps the state is logged only once.
        Engine.Run(10, 0.5f);
        Assert.Same(MotionControls.GetHandBySide(true).smallHud.Canvas.transform, cluster.parent);
        Assert.Equal((2f, 1f, false, 0f), (chat.standardChatboxRect.anchorMax.y, chat.fadeGroup.alpha, chat.scrollRect.enabled, chat.messagesText.scrollSensitivity));
        Assert.Single(Log, l => l.Contains("Wrist chat state"));
        ModConfig.WristChatNoFade.Value = false;
        Engine.Step(0.5f);
        // With WristChatNoFade off, the chat fades again; half a second later alpha reads 0.5.
        Assert.Equal(0.5f, chat.fadeGroup.alpha);
        // The run ends: what its HUD put on the wrist goes; the next HUD's parts are the only ones there.
        Object.DestroyImmediate(hud.gameObject);
        var next = Screen("Next").gameObject.AddComponent<HUD>();
        next.itemInventoryDisplay = Add<ItemInventoryDisplay>(next, 0, -400);
        Add<ChatBox>(Rect(next, 0, 0, 400, 300), 0, 0);
        Engine.Step();
        var wrist = MotionControls.GetHandBySide(true).smallHud.Canvas;
        // The old HUD's chat and inventory leave the wrist with it, and UIFixes.WristInventory now
        // points to the new display.
        Assert.Equal((1, 1, next.itemInventoryDisplay.transform), (wrist.GetComponentsInChildren<ChatBox>(true).Length, wrist.GetComponentsInChildren<ItemInventoryDisplay>(true).Length, UIFixes.WristInventory));
    }
}
