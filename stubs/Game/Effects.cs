// Stand-in for the game (RoR2) and its MMHOOK hooks (On.*): effects, the effect budget, damage
// numbers and experience orbs.
using System;
using System.Collections.Generic;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }
    public enum DamageColorIndex { Default, Bleed, Heal, Item }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index;
    }

    public static class EffectCatalog
    {
        private static readonly List<EffectDef> defs = new List<EffectDef>();

        public static EffectDef GetEffectDef(EffectIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;

        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            foreach (EffectDef def in defs) if (def.prefab == prefab) return def.index;
            return EffectIndex.Invalid;
        }

        internal static EffectIndex Add(GameObject prefab)
        {
            var def = new EffectDef { prefab = prefab, index = (EffectIndex)defs.Count };
            defs.Add(def);
            return def.index;
        }
    }

    public static class EffectManager
    {
        /// <summary>What was sent to the other players (the network, in the game).</summary>
        public static readonly List<(EffectIndex index, EffectData data)> transmitted = new List<(EffectIndex, EffectData)>();

        public static void SpawnEffect(GameObject prefab, EffectData effectData, bool transmit) =>
            SpawnEffect(EffectCatalog.FindEffectIndexFromPrefab(prefab), effectData, transmit);

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit) =>
            On.RoR2.EffectManager.spawnEffect.Build(Spawn)(effectIndex, effectData, transmit);

        /// <summary>
        /// Nothing is sent over a network here: the call is only recorded in transmitted, and
        /// netOrigin is ignored, whereas the game's TransmitEffect sends the effect to other
        /// players.
        /// </summary>
        public static void TransmitEffect(EffectIndex effectIndex, EffectData effectData, NetworkConnection netOrigin) =>
            transmitted.Add((effectIndex, effectData));

        private static void Spawn(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            if (def == null) return;
            if (transmit) TransmitEffect(effectIndex, effectData, null);
            if (!VFXBudget.CanAffordSpawn(def.prefab)) return;
            GameObject effect = UnityEngine.Object.Instantiate(def.prefab, effectData.origin, effectData.rotation);
            effect.SetActive(true);
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
    }

    public static class VFXBudget
    {
        public static int totalCost;
        public static int realTotalCost;
        public static float chanceFailurePower = 1f;
        public static readonly IntConVar particleCostBias = new IntConVar(0);
        public static readonly IntConVar lowPriorityCostThreshold = new IntConVar(35);
        public static readonly IntConVar mediumPriorityCostThreshold = new IntConVar(45);

        public static int GetIntensityScore(VFXAttributes.VFXIntensity intensity) => intensity switch
        {
            VFXAttributes.VFXIntensity.Low => 1,
            VFXAttributes.VFXIntensity.Medium => 5,
            _ => 15,
        };

        public static bool CanAffordSpawn(GameObject prefab)
        {
            VFXAttributes a = prefab ? prefab.GetComponent<VFXAttributes>() : null;
            return !a || CanAffordSpawn(a.vfxIntensity, a.vfxPriority);
        }

        public static bool CanAffordSpawn(VFXAttributes.VFXIntensity intensity, VFXAttributes.VFXPriority priority) =>
            On.RoR2.VFXBudget.canAffordSpawn.Build(Afford)(intensity, priority);

        // The game's test: "always" effects pass; others pass with a chance that falls as the total
        // cost rises past the priority's threshold.
        private static bool Afford(VFXAttributes.VFXIntensity intensity, VFXAttributes.VFXPriority priority)
        {
            if (priority == VFXAttributes.VFXPriority.Always) return true;
            int cost = totalCost + GetIntensityScore(intensity) + particleCostBias.value;
            realTotalCost = cost;
            float threshold = priority == VFXAttributes.VFXPriority.Low ? lowPriorityCostThreshold.value : mediumPriorityCostThreshold.value;
            float chance = cost > 0 ? threshold / cost : 1f;
            return Mathf.Pow(chance, chanceFailurePower) > UnityEngine.Random.value;
        }
    }

    public class DamageNumberManager : MonoBehaviour
    {
        public static DamageNumberManager instance { get; private set; }
        /// <summary>Numbers emitted (a particle each, in the game).</summary>
        public int emitted;

        private void Awake() => instance = this;

        /// <summary>
        /// Every argument is ignored here and the call only raises emitted by one, while the game's
        /// manager shows a number at the given position.
        /// </summary>
        public void SpawnDamageNumber(float amount, Vector3 position, bool crit, TeamIndex teamIndex, DamageColorIndex damageColorIndex) =>
            On.RoR2.DamageNumberManager.spawnDamageNumber.Build((s, a, p, c, t, d) => s.emitted++)(this, amount, position, crit, teamIndex, damageColorIndex);
    }

    // Flies to its target and hits it; a hit plays the pickup sound and ends the orb.
    public class ExperienceOrbBehavior : MonoBehaviour
    {
        public Transform targetTransform;
        public float travelTime = 1f;
        public bool consumed;
        private float startTime;
        private Vector3 startPosition;

        private void Start() => SetupStartingValues();

        public void SetupStartingValues() => On.RoR2.ExperienceOrbBehavior.setupStartingValues.Build(s => s.Setup())(this);

        private void Setup()
        {
            consumed = false;
            startTime = Time.time;
            startPosition = transform.position;
        }

        private void Update()
        {
            if (consumed || !targetTransform) return;
            float t = (Time.time - startTime) / travelTime;
            transform.position = Vector3.Lerp(startPosition, targetTransform.position, t);
            if (t >= 1f) OnHitTarget();
        }

        public void OnHitTarget() => On.RoR2.ExperienceOrbBehavior.onHitTarget.Build(s => s.Hit())(this);

        private void Hit()
        {
            Util.PlaySound("Play_UI_xp_gain", targetTransform ? targetTransform.gameObject : gameObject);
            consumed = true;
            HandleEnd();
        }

        public void HandleEnd() => Destroy(gameObject);
    }
}

namespace On.RoR2
{
    using global::RoR2;
    using UnityEngine;

    public static class EffectManager
    {
        public delegate void orig_SpawnEffect_EffectIndex_EffectData_bool(EffectIndex effectIndex, EffectData effectData, bool transmit);
        public delegate void hook_SpawnEffect_EffectIndex_EffectData_bool(orig_SpawnEffect_EffectIndex_EffectData_bool orig, EffectIndex effectIndex, EffectData effectData, bool transmit);
        internal static readonly HookChain<orig_SpawnEffect_EffectIndex_EffectData_bool, hook_SpawnEffect_EffectIndex_EffectData_bool> spawnEffect = new((o, h) => (i, d, t) => h(o, i, d, t));
        public static event hook_SpawnEffect_EffectIndex_EffectData_bool SpawnEffect_EffectIndex_EffectData_bool { add => spawnEffect.Add(value); remove => spawnEffect.Remove(value); }
    }

    public static class VFXBudget
    {
        public delegate bool orig_CanAffordSpawn_VFXIntensity_VFXPriority(VFXAttributes.VFXIntensity intensity, VFXAttributes.VFXPriority priority);
        public delegate bool hook_CanAffordSpawn_VFXIntensity_VFXPriority(orig_CanAffordSpawn_VFXIntensity_VFXPriority orig, VFXAttributes.VFXIntensity intensity, VFXAttributes.VFXPriority priority);
        internal static readonly HookChain<orig_CanAffordSpawn_VFXIntensity_VFXPriority, hook_CanAffordSpawn_VFXIntensity_VFXPriority> canAffordSpawn = new((o, h) => (i, p) => h(o, i, p));
        public static event hook_CanAffordSpawn_VFXIntensity_VFXPriority CanAffordSpawn_VFXIntensity_VFXPriority { add => canAffordSpawn.Add(value); remove => canAffordSpawn.Remove(value); }
    }

    public static class DamageNumberManager
    {
        public delegate void orig_SpawnDamageNumber(global::RoR2.DamageNumberManager self, float amount, Vector3 position, bool crit, TeamIndex teamIndex, DamageColorIndex damageColorIndex);
        public delegate void hook_SpawnDamageNumber(orig_SpawnDamageNumber orig, global::RoR2.DamageNumberManager self, float amount, Vector3 position, bool crit, TeamIndex teamIndex, DamageColorIndex damageColorIndex);
        internal static readonly HookChain<orig_SpawnDamageNumber, hook_SpawnDamageNumber> spawnDamageNumber = new((o, h) => (s, a, p, c, t, d) => h(o, s, a, p, c, t, d));
        public static event hook_SpawnDamageNumber SpawnDamageNumber { add => spawnDamageNumber.Add(value); remove => spawnDamageNumber.Remove(value); }
    }

    public static class ExperienceOrbBehavior
    {
        public delegate void orig_SetupStartingValues(global::RoR2.ExperienceOrbBehavior self);
        public delegate void hook_SetupStartingValues(orig_SetupStartingValues orig, global::RoR2.ExperienceOrbBehavior self);
        public delegate void orig_OnHitTarget(global::RoR2.ExperienceOrbBehavior self);
        public delegate void hook_OnHitTarget(orig_OnHitTarget orig, global::RoR2.ExperienceOrbBehavior self);
        internal static readonly HookChain<orig_SetupStartingValues, hook_SetupStartingValues> setupStartingValues = new((o, h) => s => h(o, s));
        internal static readonly HookChain<orig_OnHitTarget, hook_OnHitTarget> onHitTarget = new((o, h) => s => h(o, s));
        public static event hook_SetupStartingValues SetupStartingValues { add => setupStartingValues.Add(value); remove => setupStartingValues.Remove(value); }
        public static event hook_OnHitTarget OnHitTarget { add => onHitTarget.Add(value); remove => onHitTarget.Remove(value); }
    }
}
