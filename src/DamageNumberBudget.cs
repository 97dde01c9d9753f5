using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace VRMod
{
    // Caps how many floating damage numbers are spawned per second while "Reduce effects under heavy load" is on.
    // Numbers over the cap are not spawned; how many were skipped is reported every ReportInterval seconds.
    internal static class DamageNumberBudget
    {
        private const int MaxPerSecond = 30;

        private const float ReportInterval = 10f;

        // Spawn times inside the current one-second window, oldest first (at most MaxPerSecond entries).
        private static readonly Queue<float> shownTimes = new Queue<float>(MaxPerSecond + 1);
        /// <summary>
        /// Both counters cover one report interval and are only touched while the option is on.
        /// </summary>
        private static int skipped, shown;
        private static float nextReport;

        internal static void Init()
        {
            On.RoR2.DamageNumberManager.SpawnDamageNumber += (orig, self, amount, position, crit, teamIndex, damageColorIndex) =>
            {
                if (!ModConfig.ReduceEffectsUnderLoad.Value)
                {
                    orig(self, amount, position, crit, teamIndex, damageColorIndex);
                    return;
                }
                // Unscaled time keeps the one-second window real-time when the game's time scale
                // changes.
                float now = Time.unscaledTime;
                while (shownTimes.Count > 0 && now - shownTimes.Peek() >= 1f) shownTimes.Dequeue();
                // Sliding window: with 30 numbers spawned from 5.0 to 5.9 s, one at 5.95 s is
                // skipped, and at 6.0 s the first entry ages out.
                if (shownTimes.Count < MaxPerSecond)
                {
                    shownTimes.Enqueue(now);
                    shown++;
                    orig(self, amount, position, crit, teamIndex, damageColorIndex);
                }
                else
                {
                    skipped++;
                }
                // nextReport starts at 0, so the first call logs at once and the first real
                // interval starts there.
                if (now >= nextReport)
                {
                    if (skipped > 0) VRMod.StaticLogger.LogInfo(string.Format(
                        "[VR damage numbers] last {0:0}s: {1} damage number(s) not shown by 'VR performance mode', {2} shown.",
                        ReportInterval, skipped, shown));
                    skipped = shown = 0;
                    nextReport = now + ReportInterval;
                }
            };
        }
    }
}
