using BepInEx;
using BepInEx.Logging;

namespace VRMod
{
    // The plug-in's start: the mod loader adds it to its manager object, and Awake binds the config
    // and starts every feature. Update runs the per-frame work.
    [BepInPlugin("VRMod", "VRMod", "1.0.0")]
    public class VRMod : BaseUnityPlugin
    {
        internal static ManualLogSource StaticLogger;

        private void Awake()
        {
            StaticLogger = Logger;
            ModConfig.Init(Config);

            CameraAimRayFix.Init();
            DamageNumberBudget.Init();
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
        }
    }
}
