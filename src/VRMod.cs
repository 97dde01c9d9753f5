/*
 * Runs as the plug-in. Awake binds the config and initialises each feature. Update ticks the
 * config and then feeds input. On the first frame that has a local user, a Rewired custom
 * controller is created and added to that user's player. From then on, each frame reads the
 * physical controllers and resolves bindings. It then writes one button per bound element and four
 * stick axes into that controller, and finally lets drone flight act on it.
 */
using BepInEx;
using BepInEx.Logging;
using Rewired;
using RoR2;
using VRMod.Inputs;
using VRMod.Inputs.Bindings;

namespace VRMod
{
    // The plug-in's start: the mod loader adds it to its manager object, and Awake binds the config
    // and starts every feature. Update runs the per-frame work: the controllers feed the game's input
    // through the VR controller, a Rewired custom controller of the local player.
    [BepInPlugin("VRMod", "VRMod", "1.0.0")]
    public class VRMod : BaseUnityPlugin
    {
        internal static ManualLogSource StaticLogger;

        /// <summary>
        /// Created once and kept for the whole run. It is attached only to the local user present
        /// when it was made.
        /// </summary>
        private static CustomController vrController;
        /// <summary>
        /// Set once wands are seen, so the bindings reload only once.
        /// </summary>
        private static bool wandLayout;

        private void Awake()
        {
            // Assigned first because the feature Inits below may log.
            StaticLogger = Logger;
            ModConfig.Init(Config);
            BindingActions.BindConfig(Config);

            MotionControls.Init();
            CameraFixes.Init();
            MenuPickerTracker.Init();
            MappingMode.Init();
            ShieldDashDirection.Init();
            UIFixes.Init();
            GazeSelect.Init();
            ModeMenuFixes.Init();
            VRKeyboard.Init();
            LaserDrag.Init();
            CameraAimRayFix.Init();
            DamageNumberBudget.Init();
            DroneFlight.Init();
            EclipseLiteEffect.Init();
            EffectBudget.Init();
            ExpOrbBudget.Init();
            ProjectileGhostBudget.Init();
            SoundBudget.Init();
            UIFocusGuard.Init();
            VanillaContentCompat.Init();
            StaticLogger.LogInfo("[VR] Started.");
        }

        private void Update()
        {
            ModConfig.Tick();
            UpdateInput();
        }

        private static void UpdateInput()
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            // Without a local user, no input is written at all.
            if (user == null) return;
            if (vrController == null)
            {
                vrController = ReInput.controllers.CreateCustomController(0);
                user.inputPlayer.controllers.AddController(vrController, false);
                StaticLogger.LogInfo("[VR input] VR controller added to the local player.");
            }
            // Updated before anything below runs; the stick axes are read from it further down.
            PhysicalState.Update();
            // "default" bindings take the pad layout once wands are seen.
            if (!wandLayout && ViveControllers.IsTrackpadWand)
            {
                wandLayout = true;
                BindingActions.ReloadAll();
            }
            if (BindingCapture.Listening) BindingCapture.Tick();
            BindingResolver.Update();

            InteractOrJump.Poll();
            bool interact = BindingResolver.IsActive(BindAction.Interact), jump = BindingResolver.IsActive(BindAction.Jump);
            // Adjust may change either value by reference. The Interact and Jump buttons use these
            // adjusted values, not the raw bindings.
            InteractOrJump.Adjust(ref interact, ref jump);
            // SwitchEquipment has no element: it presses Interact and Equipment together, the game's own combo.
            bool switchSet = BindingResolver.IsActive(BindAction.SwitchEquipment);
            foreach (BindingDef d in BindingActions.All)
            {
                // Actions with no element write no button.
                if (d.Element < 0) continue;
                bool on = d.Action == BindAction.Interact ? interact : d.Action == BindAction.Jump ? jump : BindingResolver.IsActive(d.Action);
                // While SwitchEquipment is active, the Interact and Equipment buttons are both on,
                // even if their own bindings are off.
                if (switchSet && (d.Action == BindAction.Interact || d.Action == BindAction.Equipment)) on = true;
                vrController.SetButtonValueById(d.Element, on);
            }
            // Axes 0 and 1 carry the left stick's x and y; axes 2 and 3 carry the right stick's.
            vrController.SetAxisValueById(0, PhysicalState.LeftStick.x);
            vrController.SetAxisValueById(1, PhysicalState.LeftStick.y);
            vrController.SetAxisValueById(2, PhysicalState.RightStick.x);
            vrController.SetAxisValueById(3, PhysicalState.RightStick.y);

            DroneFlight.Poll();
            // Runs after the buttons and axes are set for this frame.
            DroneFlight.Apply(vrController);
        }
    }
}
