/*
 * Every play request reaches one of three hooks, and each hook either forwards the request to the
 * game or returns 0 without playing. Allow is the shared gate. Named and numeric-id sounds keep
 * separate per-key timestamp tables (byName and byId), but all of them feed the same one-second
 * request queue and the same all-sounds window. Hit feedback names are sent to AllowHitSound
 * before the request queue sees them. Both paths update the played and skipped counters and the
 * per-name skip tally, which Report ranks, logs and clears every ReportInterval seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RoR2;
using RoR2.Audio;
using UnityEngine;

namespace VRMod
{
    // Throttles sound events while "Reduce sounds under heavy load" is on:
    //   - the first ActivationRate play requests in any second always play;
    //   - past that, at most MaxPerWindow play per Window per sound, and at most MaxTotalPerWindow plays per
    //     TotalWindow across all sounds;
    //   - hit feedback sounds are instead capped at HitSoundMaxPerSecond per second each.
    // Skips are reported, most skipped sounds first.
    internal static class SoundBudget
    {
        private const int MaxPerWindow = 1;
        private const float Window = 0.15f;
        private const int MaxTotalPerWindow = 10;
        private const float TotalWindow = 0.1f;
        private static readonly Queue<float> allStarts = new Queue<float>(MaxTotalPerWindow + 1); // plays in the last TotalWindow
        private const int ActivationRate = 100;
        private static readonly Queue<float> requests = new Queue<float>(256); // request times over the last second
        private static readonly Dictionary<string, int> skippedNames = new Dictionary<string, int>();
        // Sounds capped per name per second rather than through the request gate.
        private static readonly HashSet<string> HitFeedbackSounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Play_UI_hit", "Play_UI_crit", "Play_UI_coin" };

        private const int HitSoundMaxPerSecond = 20;
        private const float ReportInterval = 10f;

        private static readonly Dictionary<string, Queue<float>> byName = new Dictionary<string, Queue<float>>();
        private static readonly Dictionary<uint, Queue<float>> byId = new Dictionary<uint, Queue<float>>();
        private static int skipped, played;
        private static float nextReport;

        internal static void Init()
        {
            // Only names that start with "Play" (in any case) go through the gate here; empty
            // names and all other names go straight to the game.
            On.RoR2.Util.PlaySound_string_GameObject += (orig, soundString, gameObject) =>
                !ModConfig.ReduceSoundsUnderLoad.Value || string.IsNullOrEmpty(soundString) || !soundString.StartsWith("Play", StringComparison.OrdinalIgnoreCase) || Allow(byName, soundString) ? orig(soundString, gameObject) : 0u;
            On.RoR2.Audio.PointSoundManager.EmitSoundLocal_string_Vector3 += (orig, soundString, position) =>
                !ModConfig.ReduceSoundsUnderLoad.Value || string.IsNullOrEmpty(soundString) || Allow(byName, soundString) ? orig(soundString, position) : 0u;
            // Event id 0 passes through unthrottled; every other id is keyed by its number in
            // byId.
            On.RoR2.Audio.PointSoundManager.EmitSoundLocal_AkEventIdArg_Vector3 += (orig, akEventId, position) =>
                !ModConfig.ReduceSoundsUnderLoad.Value || akEventId.id == 0 || Allow(byId, akEventId.id) ? orig(akEventId, position) : 0u;
        }

        /// <summary>
        /// A request counts toward requests whether it is played or skipped, and it counts itself.
        /// Within one second, requests 1 to 99 pass the first check because the count is still
        /// under 100, and the 100th onward go on to the window checks.
        /// </summary>
        private static bool Allow<T>(Dictionary<T, Queue<float>> table, T key)
        {
            float now = Time.unscaledTime;
            string name = key as string;
            if (name != null && HitFeedbackSounds.Contains(name)) return AllowHitSound(table, key, name, now);
            requests.Enqueue(now);
            while (requests.Count > 0 && now - requests.Peek() >= 1f) requests.Dequeue();
            // Plays allowed here are not written to starts or allStarts, so the window checks that
            // follow see only the plays they themselves let through.
            if (requests.Count < ActivationRate) { played++; Report(now); return true; }
            Queue<float> starts;
            if (!table.TryGetValue(key, out starts)) { starts = new Queue<float>(2); table[key] = starts; }
            while (starts.Count > 0 && now - starts.Peek() >= Window) starts.Dequeue();
            while (allStarts.Count > 0 && now - allStarts.Peek() >= TotalWindow) allStarts.Dequeue();
            // With MaxPerWindow 1 and Window 0.15 s, a sound played at 2.00 s is skipped at 2.10 s
            // and may play again at 2.15 s. Separately, at most 10 plays of all sounds fit in any
            // 0.1 s.
            bool allowed = starts.Count < MaxPerWindow && allStarts.Count < MaxTotalPerWindow;
            // Numeric ids are tallied under "id " plus the number, which DisplayName turns back
            // into an event name for the log.
            if (allowed) { starts.Enqueue(now); allStarts.Enqueue(now); played++; }
            else { skipped++; string s = key as string ?? "id " + key; int count; skippedNames.TryGetValue(s, out count); skippedNames[s] = count + 1; }
            Report(now);
            return allowed;
        }

        private static bool AllowHitSound<T>(Dictionary<T, Queue<float>> table, T key, string name, float now)
        {
            Queue<float> starts;
            // Capacity one more than HitSoundMaxPerSecond.
            if (!table.TryGetValue(key, out starts)) { starts = new Queue<float>(HitSoundMaxPerSecond + 1); table[key] = starts; }
            while (starts.Count > 0 && now - starts.Peek() >= 1f) starts.Dequeue();
            // This is a sliding one-second window per name: the 21st hit sound of one name within
            // a second is skipped, and it can play again once its oldest entry is a full second
            // old.
            bool allowed = starts.Count < HitSoundMaxPerSecond;
            if (allowed) { starts.Enqueue(now); played++; }
            else { skipped++; int count; skippedNames.TryGetValue(name, out count); skippedNames[name] = count + 1; }
            Report(now);
            return allowed;
        }

        private static string DisplayName(string key)
        {
            // Only keys built from numeric ids are looked up; a name found in
            // NetworkSoundEventCatalog is shown with " (networked)" appended.
            if (!key.StartsWith("id ")) return key;
            try
            {
                uint id;
                if (uint.TryParse(key.Substring(3), out id))
                {
                    string name = NetworkSoundEventCatalog.GetEventNameFromId(id);
                    if (!string.IsNullOrEmpty(name)) return name + " (networked)";
                }
            }
            catch { }
            // Any exception from parsing or from the catalog lookup is swallowed, and the raw key
            // is shown instead.
            return key;
        }

        private static void Report(float now)
        {
            if (now < nextReport) return;
            if (skipped > 0)
            {
                var ranked = new List<KeyValuePair<string, int>>(skippedNames);
                // The entries are sorted by count, highest first, and only the first five go into
                // the log line.
                ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
                var top = new StringBuilder();
                for (int i = 0; i < ranked.Count && i < 5; i++)
                    top.Append(i == 0 ? "" : ", ").Append(DisplayName(ranked[i].Key)).Append(" x").Append(ranked[i].Value);
                VRMod.StaticLogger.LogInfo(string.Format(
                    "[VR sound] last {0:0}s: {1} sound(s) skipped by 'Reduce sounds under heavy load', {2} played; most skipped: {3}.",
                    ReportInterval, skipped, played, top));
            }
            // The tally and counters are reset every interval even when nothing was skipped, so
            // each report covers only its own interval.
            skippedNames.Clear();
            // Past 2000 keys a table is emptied outright, which also forgets the recent play times
            // of every sound in it; this keeps the tables from growing without bound.
            if (byName.Count > 2000) byName.Clear();
            if (byId.Count > 2000) byId.Clear();
            skipped = played = 0;
            nextReport = now + ReportInterval;
        }
    }
}
