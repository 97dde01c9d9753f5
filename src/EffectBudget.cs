using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace VRMod
{
    // While "Reduce effects under heavy load" is on, replaces the game's effect budget test
    // (RoR2.VFXBudget.CanAffordSpawn_VFXIntensity_VFXPriority) for low/medium-priority effects with a stricter one:
    // the priority's cost threshold is scaled by ThresholdScale before the pass chance is computed against the
    // total cost. "Spawn always" effects still go through the game's test, but at most AlwaysMaxPerSecond per
    // second. Skips are reported, split into those the game would have skipped anyway and the extra ones.
    internal static class EffectBudget
    {
        private const int AlwaysMaxPerSecond = 80;
        private const float ThresholdScale = 0.1f;
        private const float ReportInterval = 10f;

        private static readonly Queue<float> alwaysTimes = new Queue<float>(AlwaysMaxPerSecond + 1);
        private static int skippedByUs, skippedByVanilla, peakCost;
        private static int alwaysSpawned, otherSpawned, alwaysSkipped;
        private static float nextReport;

        internal static void Init()
        {
            On.RoR2.VFXBudget.CanAffordSpawn_VFXIntensity_VFXPriority += (orig, intensity, priority) =>
            {
                if (!ModConfig.ReduceEffectsUnderLoad.Value) return orig(intensity, priority);
                // "Always" effects skip the cost test entirely and are limited only by count per
                // second.
                if (priority == VFXAttributes.VFXPriority.Always)
                {
                    float now = Time.unscaledTime;
                    while (alwaysTimes.Count > 0 && now - alwaysTimes.Peek() >= 1f) alwaysTimes.Dequeue();
                    // A skipped "always" effect is not queued, so only spawns fill the window.
                    if (alwaysTimes.Count >= AlwaysMaxPerSecond)
                    {
                        // Over the per-second ceiling: skip.
                        alwaysSkipped++;
                        Report();
                        return false;
                    }
                    alwaysTimes.Enqueue(now);
                    alwaysSpawned++;
                    Report();
                    return orig(intensity, priority);
                }

                // The original test is not called for low/medium effects, so the total cost is
                // built and stored in realTotalCost here.
                int totalCost = VFXBudget.totalCost + VFXBudget.GetIntensityScore(intensity) + VFXBudget.particleCostBias.value;
                VFXBudget.realTotalCost = totalCost;
                if (totalCost > peakCost) peakCost = totalCost;

                float realThreshold = priority == VFXAttributes.VFXPriority.Low
                    ? VFXBudget.lowPriorityCostThreshold.value : VFXBudget.mediumPriorityCostThreshold.value;

                // The pass chance with the scaled threshold; the same roll against the unscaled threshold tells
                // whether the game would have skipped it too.
                float chance = totalCost > 0 ? realThreshold * ThresholdScale / totalCost : 1f;
                // One roll serves both tests, so each skip is put in exactly one bucket.
                float roll = UnityEngine.Random.value;
                bool spawn = Mathf.Pow(chance, VFXBudget.chanceFailurePower) > roll;
                if (spawn) otherSpawned++;
                else if (Mathf.Pow(totalCost > 0 ? realThreshold / totalCost : 1f, VFXBudget.chanceFailurePower) > roll) skippedByUs++;
                else skippedByVanilla++;
                Report();
                return spawn;
            };
        }

        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < nextReport) return;
            if (skippedByUs + skippedByVanilla + alwaysSkipped > 0) VRMod.StaticLogger.LogInfo(string.Format(
                "[VR perf] last {0:0}s: {1} extra effect(s) skipped by 'VR performance mode' ({2} the game would have skipped anyway), peak effect cost {3}; spawned: {4} 'always' ({5} over the {6}/s ceiling skipped), {7} low/medium.",
                ReportInterval, skippedByUs, skippedByVanilla, peakCost, alwaysSpawned, alwaysSkipped, AlwaysMaxPerSecond, otherSpawned));
            // peakCost is reset too, so each report shows the peak of its own interval.
            skippedByUs = skippedByVanilla = peakCost = alwaysSpawned = otherSpawned = alwaysSkipped = 0;
            nextReport = now + ReportInterval;
        }
    }
}
