using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace VRMod
{
    // Caps how many experience-orb visuals are shown per second while "Reduce effects under heavy load" is on.
    // Orbs over the cap have their renderers and lights switched off; the orb itself keeps running.
    internal static class ExpOrbBudget
    {
        private const int MaxPerSecond = 10;
        private const float ReportInterval = 10f;

        private static readonly Queue<float> times = new Queue<float>(MaxPerSecond + 1);
        private static readonly HashSet<ExperienceOrbBehavior> hiddenOrbs = new HashSet<ExperienceOrbBehavior>();
        private static int skipped, shown;
        private static float nextReport;

        internal static void Init()
        {
            // The original runs first so the orb is fully set up before its visuals are switched.
            On.RoR2.ExperienceOrbBehavior.SetupStartingValues += (orig, self) =>
            {
                orig(self);
                bool visible = true;
                if (ModConfig.ReduceEffectsUnderLoad.Value)
                {
                    float now = Time.unscaledTime;
                    while (times.Count > 0 && now - times.Peek() >= 1f) times.Dequeue();
                    if (times.Count < MaxPerSecond)
                    {
                        times.Enqueue(now);
                        shown++;
                    }
                    else
                    {
                        visible = false;
                        skipped++;
                    }
                    Report(now);
                }
                // Also called with visible=true when the option is off, so a reused orb gets its
                // renderers back and leaves hiddenOrbs.
                SetVisible(self, visible);
            };

            On.RoR2.ExperienceOrbBehavior.OnHitTarget += (orig, self) =>
            {
                // Remove both tests and clears the entry, so a hidden orb takes this path only
                // once.
                if (hiddenOrbs.Remove(self))
                {
                    // A hidden orb is ended directly instead of through the game's hit handling.
                    self.consumed = true;
                    self.HandleEnd();
                    return;
                }
                orig(self);
            };
        }

        private static void SetVisible(ExperienceOrbBehavior orb, bool visible)
        {
            // Only renderers and lights are switched, so the orb's behaviour keeps running.
            foreach (Renderer renderer in orb.GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
            foreach (Light light in orb.GetComponentsInChildren<Light>(true)) light.enabled = visible;
            if (visible) hiddenOrbs.Remove(orb);
            else hiddenOrbs.Add(orb);
        }

        private static void Report(float now)
        {
            if (now < nextReport) return;
            if (skipped > 0) VRMod.StaticLogger.LogInfo(string.Format(
                "[VR perf] last {0:0}s: {1} experience orb visual(s) hidden by the {2}/s cap, {3} shown (experience is still awarded).",
                ReportInterval, skipped, MaxPerSecond, shown));
            skipped = shown = 0;
            // Orbs destroyed without hitting their target are dropped here, or the set would keep
            // growing.
            hiddenOrbs.RemoveWhere(o => !o);
            nextReport = now + ReportInterval;
        }
    }
}
