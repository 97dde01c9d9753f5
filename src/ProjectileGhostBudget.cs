/*
 * Player projectiles enter through the ProjectileController.Start hook, which files each new ghost
 * at the back of one of two oldest-first lists and hides whatever falls off the front. The ghost's
 * OnDisable hook later takes it out of whichever list holds it and restores what was hidden. The
 * nodes dictionary indexes list nodes for both lists, isBoomerang records which list a node lives
 * in, and hidden holds the switched-off components for ghosts from either list. Report runs after
 * each registration, and at most once per ReportInterval it logs the counts and prunes destroyed
 * entries.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace VRMod
{
    // Caps how many player-fired projectile visuals (`ProjectileController.ghost`) stay visible at once while
    // "Reduce effects under heavy load" is on. Once MaxVisible is exceeded the oldest visible ghost has its
    // renderers and lights switched off; they are switched back on when the ghost is disabled. Electric Boomerang
    // ghosts are tracked separately with their own, smaller cap. The projectiles themselves still fly and hit.
    internal static class ProjectileGhostBudget
    {
        private const int MaxVisible = 150;
        // Separate cap for Electric Boomerang ghosts; hidden ones still fly, stun and hit.
        private const int MaxBoomerangsVisible = 8;
        private const float ReportInterval = 10f;

        // Oldest at the front, newest at the back; boomerangs are kept in their own list.
        private static readonly LinkedList<ProjectileGhostController> visible = new LinkedList<ProjectileGhostController>();
        private static readonly LinkedList<ProjectileGhostController> boomerangs = new LinkedList<ProjectileGhostController>();
        /// <summary>
        /// Release reads this set to pick the list a node belongs to, because
        /// LinkedList.Remove(node) throws InvalidOperationException when it is given a node from
        /// another list.
        /// </summary>
        private static readonly HashSet<ProjectileGhostController> isBoomerang = new HashSet<ProjectileGhostController>();
        /// <summary>
        /// Maps each tracked, still-visible ghost to its list node so Release can unlink it without
        /// a search; a ghost is taken out of here when it is hidden.
        /// </summary>
        private static readonly Dictionary<ProjectileGhostController, LinkedListNode<ProjectileGhostController>> nodes =
            new Dictionary<ProjectileGhostController, LinkedListNode<ProjectileGhostController>>();
        /// <summary>
        /// Ghosts from either list whose visuals are currently switched off; once hidden, a ghost
        /// is in this dictionary and no longer in nodes.
        /// </summary>
        private static readonly Dictionary<ProjectileGhostController, Hidden> hidden = new Dictionary<ProjectileGhostController, Hidden>();

        /// <summary>
        /// Report resets these to zero at each interval; peakAlive is the highest
        /// visible-plus-hidden count seen since the last reset.
        /// </summary>
        private static int hiddenBoomerangs, hiddenCount, peakAlive;
        private static float nextReport;

        private class Hidden
        {
            public readonly List<Renderer> renderers = new List<Renderer>();
            public readonly List<Light> lights = new List<Light>();
        }

        internal static void Init()
        {
            On.RoR2.Projectile.ProjectileController.Start += (orig, self) =>
            {
                orig(self);
                // Runs after orig, so the cap applies to whatever ghost the game's Start left on
                // the projectile; any exception is logged as a warning instead of escaping the
                // game's Start.
                try { OnProjectileStarted(self); }
                catch (Exception ex) { VRMod.StaticLogger.LogWarning("[VR perf] projectile visual cap: " + ex.Message); }
            };
            On.RoR2.Projectile.ProjectileGhostController.OnDisable += (orig, self) =>
            {
                // Release runs before orig, so tracking is dropped and visuals are restored before
                // the game's own OnDisable runs.
                Release(self);
                orig(self);
            };
        }

        private static void OnProjectileStarted(ProjectileController projectile)
        {
            if (!ModConfig.ReduceEffectsUnderLoad.Value) return;
            ProjectileGhostController ghost = projectile.ghost;
            // A ghost already in nodes or hidden is skipped, so a repeated Start neither queues it
            // twice nor re-queues one that was hidden.
            if (!ghost || nodes.ContainsKey(ghost) || hidden.ContainsKey(ghost)) return;
            // Player team only.
            TeamFilter team = projectile.teamFilter;
            // A projectile without a TeamFilter is skipped as well.
            if (!team || team.teamIndex != TeamIndex.Player) return;

            BoomerangProjectile boomerang = projectile.GetComponent<BoomerangProjectile>();
            // Only boomerangs with isStunAndPierce set take this path; other BoomerangProjectile
            // ghosts fall through to the general cap.
            if (boomerang && boomerang.isStunAndPierce)
            {
                // Boomerangs get their own FIFO; the oldest over the cap are hidden.
                isBoomerang.Add(ghost);
                nodes[ghost] = boomerangs.AddLast(ghost);
                // With MaxBoomerangsVisible at 8, adding the ninth raises the count to 9, so the
                // loop hides the front (oldest) ghost and leaves 8.
                while (boomerangs.Count > MaxBoomerangsVisible)
                {
                    ProjectileGhostController oldest = boomerangs.First.Value;
                    boomerangs.RemoveFirst();
                    nodes.Remove(oldest);
                    isBoomerang.Remove(oldest);
                    // A destroyed ghost is only dropped from tracking and is not counted as
                    // hidden.
                    if (oldest) { Hide(oldest); hiddenBoomerangs++; }
                }
                Report();
                return;
            }
            nodes[ghost] = visible.AddLast(ghost);
            // The same FIFO rule applies here: the 151st ghost pushes the oldest of the 150 out
            // and hides it.
            while (visible.Count > MaxVisible)
            {
                ProjectileGhostController oldest = visible.First.Value;
                visible.RemoveFirst();
                nodes.Remove(oldest);
                if (oldest) { Hide(oldest); hiddenCount++; }
            }
            // hidden.Count also includes hidden boomerang ghosts, so the peak mixes both kinds of
            // player projectile.
            int alive = visible.Count + hidden.Count;
            if (alive > peakAlive) peakAlive = alive;
            Report();
        }

        private static void Hide(ProjectileGhostController ghost)
        {
            Hidden h = new Hidden();
            // Only components that are enabled at this moment are switched off and recorded, so
            // anything the game had already turned off stays off after Release.
            // GetComponentsInChildren without includeInactive skips inactive children.
            foreach (Renderer r in ghost.GetComponentsInChildren<Renderer>())
                if (r.enabled) { r.enabled = false; h.renderers.Add(r); }
            foreach (Light l in ghost.GetComponentsInChildren<Light>())
                if (l.enabled) { l.enabled = false; h.lights.Add(l); }
            hidden[ghost] = h;
        }

        // Stops tracking the ghost and switches back on whatever was hidden.
        private static void Release(ProjectileGhostController ghost)
        {
            LinkedListNode<ProjectileGhostController> node;
            // A ghost in neither nodes nor hidden, such as an enemy ghost or one started while the
            // option was off, passes through unchanged.
            if (nodes.TryGetValue(ghost, out node))
            {
                if (isBoomerang.Remove(ghost)) boomerangs.Remove(node);
                else visible.Remove(node);
                nodes.Remove(ghost);
            }
            Hidden h;
            if (hidden.TryGetValue(ghost, out h))
            {
                foreach (Renderer r in h.renderers) if (r) r.enabled = true;
                foreach (Light l in h.lights) if (l) l.enabled = true;
                hidden.Remove(ghost);
            }
        }

        private static void Report()
        {
            float now = Time.unscaledTime;
            // nextReport starts at zero, so the first call reports; after that, logging and
            // pruning run at most once per ReportInterval.
            if (now < nextReport) return;
            if (hiddenBoomerangs > 0)
                VRMod.StaticLogger.LogInfo(string.Format("[VR perf] last {0:0}s: {1} Electric Boomerang visual(s) hidden by the {2}-at-once cap (they still fly, stun and hit).", ReportInterval, hiddenBoomerangs, MaxBoomerangsVisible));
            hiddenBoomerangs = 0;
            if (hiddenCount > 0)
                VRMod.StaticLogger.LogInfo(string.Format("[VR perf] last {0:0}s: {1} player projectile visual(s) hidden by the {2}-at-once cap (peak {3} player projectiles alive; they still fly and hit).", ReportInterval, hiddenCount, MaxVisible, peakAlive));
            hiddenCount = peakAlive = 0;
            // Drop tracked entries whose GameObject died without OnDisable.
            if (visible.Count > 0)
                for (LinkedListNode<ProjectileGhostController> n = visible.First; n != null; ) { LinkedListNode<ProjectileGhostController> next = n.Next; if (!n.Value) { nodes.Remove(n.Value); visible.Remove(n); } n = next; }
            // Pruning the boomerang list also clears each pruned ghost's isBoomerang entry, so the
            // set stays in step with the list.
            if (boomerangs.Count > 0)
                for (LinkedListNode<ProjectileGhostController> n = boomerangs.First; n != null; ) { LinkedListNode<ProjectileGhostController> next = n.Next; if (!n.Value) { nodes.Remove(n.Value); isBoomerang.Remove(n.Value); boomerangs.Remove(n); } n = next; }
            nextReport = now + ReportInterval;
        }
    }
}
