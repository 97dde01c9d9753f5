using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;

namespace VRMod
{
    // The Eclipse Lite proc plays a very bright flash that is unsafe for VR.
    // This only stops that one effect from spawning locally; it is still
    // transmitted to the other players when asked to.
    internal static class EclipseLiteEffect
    {
        /// <summary>
        /// The hook wraps every SpawnEffect call made with an effect index; all other effects go
        /// through the original unchanged.
        /// </summary>
        internal static void Init()
        {
            On.RoR2.EffectManager.SpawnEffect_EffectIndex_EffectData_bool += (orig, effectIndex, effectData, transmit) =>
            {
                if (IsEclipseLiteProc(effectIndex))
                {
                    // Only the local spawn is skipped. Transmission still happens, so other
                    // players receive the effect as before.
                    if (transmit)
                        EffectManager.TransmitEffect(effectIndex, effectData, null);
                    return;
                }

                orig(effectIndex, effectData, transmit);
            };
        }

        private static bool IsEclipseLiteProc(EffectIndex index)
        {
            // An invalid index never matches, and it never triggers the catalog lookup.
            if (index == EffectIndex.Invalid)
                return false;

            // The lookup is deferred until first use. While the prefab is missing or not yet in
            // the catalog, this returns false and retries on the next call.
            if (cachedIndex == EffectIndex.Invalid)
            {
                GameObject prefab = CharacterBody.CommonAssets.barrierOnCooldownPrefab;
                if (!prefab)
                    return false;

                cachedIndex = EffectCatalog.FindEffectIndexFromPrefab(prefab);
                if (cachedIndex == EffectIndex.Invalid)
                    return false;

                // Logged once, because the cache is set only after a successful lookup.
                StaticLogger.LogInfo("[VR effects] Eclipse Lite proc flash is disabled in VR.");
            }

            return index == cachedIndex;
        }

        private static EffectIndex cachedIndex = EffectIndex.Invalid;
    }
}
