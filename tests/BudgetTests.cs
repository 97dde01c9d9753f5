/*
 * Checks the mod's load-reduction limits. With ReduceEffectsUnderLoad or ReduceSoundsUnderLoad on,
 * damage numbers, effect spawns, experience orbs, projectile ghosts and sound posts past a count
 * per time window are held back, and the skips are summed into a log line once 10 seconds of
 * engine time have passed. With the setting off, the same calls go through. Each test starts from
 * Host.Fresh() and moves the clock with Engine.Step to open a new window or close a report period.
 * The settings and VFXBudget fields are static and shared, so each test switches its setting back
 * off at the end.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using static RoR2.VFXAttributes;

namespace VRMod.Tests
{
    public class BudgetTests
    {
        [Fact]
        public void DamageNumbersCappedAt30PerSecondAndReported()
        {
            Host.Fresh();
            var numbers = new GameObject("DamageNumbers").AddComponent<DamageNumberManager>();
            Action spawn = () => numbers.SpawnDamageNumber(5f, Vector3.zero, false, TeamIndex.Monster, 0);
            ModConfig.ReduceEffectsUnderLoad.Value = true;
            // Forty spawns in one instant: the first 30 are emitted, and the other 10 are the ones
            // the log line below reports after the 10-second step.
            for (int i = 0; i < 40; i++) spawn();
            Assert.Equal(30, numbers.emitted);
            Engine.Step(10f);
            spawn();
            Assert.Equal(31, numbers.emitted);
            Assert.True(Host.Logged("[VR damage numbers] last 10s: 10 damage number(s) not shown"));
            ModConfig.ReduceEffectsUnderLoad.Value = false;
            // With the setting off nothing is held back: 31 + 40 = 71.
            for (int i = 0; i < 40; i++) spawn();
            Assert.Equal(71, numbers.emitted);
        }

        [Fact]
        public void EffectBudgetScalesThresholdAndCapsAlwaysEffects()
        {
            Host.Fresh();
            // afford asks whether one Low-intensity effect of the given priority may spawn now.
            Func<VFXPriority, bool> afford = p => VFXBudget.CanAffordSpawn(VFXIntensity.Low, p);
            ModConfig.ReduceEffectsUnderLoad.Value = true;
            VFXBudget.chanceFailurePower = 40f; // the scaled chance 0.1^40 is ~0, the game's 1^40 is 1
            // Ninety Always-priority spawns in one instant: 80 pass, and the 10 over the 80/s
            // ceiling fail, which is the count the log check below expects.
            Assert.Equal(80, Enumerable.Range(0, 90).Count(_ => afford(VFXPriority.Always)));
            VFXBudget.totalCost = 44; // + intensity 1 = the medium threshold
            Assert.False(afford(VFXPriority.Medium));
            // A total cost far past any threshold makes even a Low-priority spawn fail.
            VFXBudget.totalCost = 100000;
            Assert.False(afford(VFXPriority.Low));
            Engine.Step(10f);
            // This first check after the 10-second step is followed by the period's summary in the
            // log.
            afford(VFXPriority.Always);
            Assert.True(Host.Logged("[VR perf] last 10s: 1 extra effect(s) skipped by 'VR performance mode' (1 the game"));
            Assert.True(Host.Logged("(10 over the 80/s ceiling skipped)"));
            ModConfig.ReduceEffectsUnderLoad.Value = false;
            VFXBudget.totalCost = 44;
            // With the setting off, the cost of 44 that failed for Medium above now passes.
            Assert.True(afford(VFXPriority.Medium));
            // Both VFXBudget fields are static, so they are put back for the other tests.
            VFXBudget.totalCost = 0;
            VFXBudget.chanceFailurePower = 1f;
        }

        [Fact]
        public void ExpOrbsOverTenASecondAreHiddenAndEndWithoutTheirHit()
        {
            Host.Fresh();
            ModConfig.ReduceEffectsUnderLoad.Value = true;
            // Sound throttling is off, so the hit-sound count below depends only on which orbs
            // were hidden.
            ModConfig.ReduceSoundsUnderLoad.Value = false;
            Transform target = new GameObject("Target").transform;
            var orbs = Enumerable.Range(0, 12).Select(_ => new GameObject("Orb", typeof(MeshRenderer), typeof(Light)).AddComponent<ExperienceOrbBehavior>()).ToArray();
            foreach (var orb in orbs) { orb.targetTransform = target; orb.travelTime = 100f; }
            Engine.Step();
            // Only ten orbs start within the one second; index 10, the eleventh, has both its mesh
            // and its light turned off.
            Assert.False(orbs[10].GetComponent<MeshRenderer>().enabled || orbs[10].GetComponent<Light>().enabled);
            Engine.Step(1.1f);
            // After 1.1 s a new window is open, so restarting orb 11 shows it; orb 10 stays the
            // only hidden one.
            orbs[11].SetupStartingValues(); // reused, the window free
            Assert.True(orbs[11].GetComponent<MeshRenderer>().enabled && orbs[11].GetComponent<Light>().enabled);
            foreach (var orb in orbs) orb.travelTime = 0.01f;
            Assert.Equal(11, Played(1, () => Engine.Step())); // every hit's sound but the hidden orb's
            Assert.True(orbs[10].consumed);
            // Each orb now tests false as a Unity object, as a destroyed one does.
            Assert.All(orbs, o => Assert.False(o));
            ModConfig.ReduceEffectsUnderLoad.Value = false;
        }

        private static GameObject ghost;

        private static ProjectileController Fire(TeamIndex team, bool boomerang = false)
        {
            // The ghost prefab is built once and left inactive; the field is static, so later
            // tests reuse it.
            if (!ghost) (ghost = new GameObject("Ghost", typeof(ProjectileGhostController), typeof(MeshRenderer))).SetActive(false);
            var go = new GameObject("Projectile");
            go.AddComponent<TeamFilter>().teamIndex = team;
            if (boomerang) go.AddComponent<BoomerangProjectile>().isStunAndPierce = true;
            var p = go.AddComponent<ProjectileController>();
            p.ghostPrefab = ghost;
            return p;
        }

        /// <summary>
        /// A ghost counts as shown when its MeshRenderer is enabled.
        /// </summary>
        private static bool Shown(ProjectileController p) => p.ghost.GetComponent<MeshRenderer>().enabled;

        private static void End(ProjectileController[] ps)
        {
            foreach (var p in ps) UnityEngine.Object.Destroy(p.gameObject);
            Engine.Run(2);
            ModConfig.ReduceEffectsUnderLoad.Value = false;
        }

        [Fact]
        public void PlayerGhostsBeyond150HideTheOldestUntilDisabled()
        {
            Host.Fresh();
            ModConfig.ReduceEffectsUnderLoad.Value = true;
            var shots = Enumerable.Range(0, 151).Select(_ => Fire(TeamIndex.Player)).ToArray();
            Engine.Step();
            // 151 player shots is one over the cap of 150, so only the oldest ghost is hidden.
            Assert.False(Shown(shots[0]));
            Assert.True(Shown(shots[1]));
            // Deactivating the hidden ghost gives its renderer back its enabled flag.
            shots[0].ghost.gameObject.SetActive(false);
            Assert.True(Shown(shots[0]));
            End(shots);
        }

        [Fact]
        public void BoomerangGhostsHaveTheirOwnCapOfEightAndOtherTeamsAreUntouched()
        {
            Host.Fresh();
            ModConfig.ReduceEffectsUnderLoad.Value = true;
            // Indices 0–149 are plain player shots (exactly the cap of 150), 150–158 are nine
            // player boomerangs (one over their cap of eight), and 159 is a monster shot.
            var shots = Enumerable.Range(0, 160).Select(i => Fire(i == 159 ? TeamIndex.Monster : TeamIndex.Player, i >= 150 && i < 159)).ToArray();
            Engine.Step();
            Assert.False(Shown(shots[150])); // the oldest of 9 boomerangs
            Assert.True(Shown(shots[151]) && Shown(shots[0]) && Shown(shots[159])); // 150 player shots and a monster's
            End(shots);
        }

        private static int Played(int n, Action play)
        {
            // Counts the posts AkSoundEngine records during n calls of play.
            int before = AkSoundEngine.posted.Count;
            for (int i = 0; i < n; i++) play();
            return AkSoundEngine.posted.Count - before;
        }

        private static Action Sound(string name) => () => Util.PlaySound(name, null);

        [Fact]
        public void SoundsPastActivationAreThrottledPerSoundAndInTotal()
        {
            Host.Fresh();
            ModConfig.ReduceSoundsUnderLoad.Value = true;
            // 110 posts of one name in one instant: 100 go through and 10 are skipped.
            Assert.Equal(100, Played(110, Sound("Play_a")));
            Engine.Step(0.12f);
            // Another Play_a 0.12 s later is still skipped; 0.04 s after that, one of two passes
            // and the second is skipped.
            Assert.Equal(0, Played(1, Sound("Play_a")));
            Engine.Step(0.04f);
            Assert.Equal(1, Played(2, Sound("Play_a")));
            int i = 0;
            // Twelve distinct new names, yet only 9 pass, so this cap counts all names together.
            Assert.Equal(9, Played(12, () => Util.PlaySound("Play_b" + i++, null)));
            Engine.Step(10f);
            Sound("Play_c")();
            // 15 = 10 + 1 + 1 skipped Play_a posts plus 3 of the distinct names, which makes
            // Play_a, with 12, the most skipped.
            Assert.True(Host.Logged("[VR sound] last 10s: 15 sound(s) skipped"));
            Assert.True(Host.Logged("most skipped: Play_a x12, "));
            ModConfig.ReduceSoundsUnderLoad.Value = false;
            Assert.Equal(20, Played(20, Sound("Play_a")));
        }

        [Fact]
        public void SoundRulesHitSoundsIdZeroNonPlayNamesAndPointSounds()
        {
            Host.Fresh();
            ModConfig.ReduceSoundsUnderLoad.Value = true;
            // Of 25 hit-sound posts in one instant, 20 go through.
            Assert.Equal(20, Played(25, Sound("Play_UI_hit")));
            Assert.Equal(1, Played(1, Sound("Play_UI_crit")));
            Played(100, Sound("Play_load")); // under load from here
            // A name without the Play_ prefix passes both times, even under load.
            Assert.Equal(2, Played(2, Sound("Stop_loop")));
            // An event id of 0 passes both times; with id 5, the second post in the same instant
            // is skipped.
            Assert.Equal(2, Played(2, () => PointSoundManager.EmitSoundLocal(new AkEventIdArg(0), default)));
            Assert.Equal(1, Played(2, () => PointSoundManager.EmitSoundLocal(new AkEventIdArg(5), default)));
            // Point sounds posted by name are held back the same way as those posted by id.
            Assert.Equal(1, Played(2, () => PointSoundManager.EmitSoundLocal("Play_point", default)));
            ModConfig.ReduceSoundsUnderLoad.Value = false;
        }
    }
}
