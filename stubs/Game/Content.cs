// Stand-in for the game (RoR2, RoR2.ContentManagement): content packs and their load, and the
// content that the game's boot registers in its catalogs.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class ContentPack
    {
        public string identifier;
        /// <summary>When set and not empty, the pack asks for these content types alone.</summary>
        public List<string> loadOnlyExplicitTypes;
    }
}

namespace RoR2
{
    using RoR2.ContentManagement;

    // Loads a content pack's assets type by type, yielding between types.
    public class AddressablesLoadHelper
    {
        public static readonly string[] contentTypes =
        {
            "bodyPrefabs", "masterPrefabs", "projectilePrefabs", "effectDefs", "itemDefs", "equipmentDefs",
            "buffDefs", "skillDefs", "survivorDefs", "networkSoundEventDefs", "sceneDefs",
        };

        /// <summary>Types that other mods asked this helper to load as well as the pack's own.</summary>
        public readonly HashSet<string> additionalTypes = new HashSet<string>();
        /// <summary>What the loads so far brought in, as "pack/type".</summary>
        public readonly List<string> loaded = new List<string>();

        public bool CanLoadType(string type, ContentPack contentPack) =>
            contentPack.loadOnlyExplicitTypes == null || contentPack.loadOnlyExplicitTypes.Count == 0
            || contentPack.loadOnlyExplicitTypes.Contains(type) || additionalTypes.Contains(type);

        public IEnumerator AddContentPackLoadOperationWithYields(ContentPack contentPack)
        {
            foreach (string type in contentTypes)
            {
                if (CanLoadType(type, contentPack)) loaded.Add(contentPack.identifier + "/" + type);
                yield return null;
            }
        }
    }

    // The game's boot: the assets that its catalogs start with.
    internal static class GameContent
    {
        internal static void Load()
        {
            CharacterBody.CommonAssets.barrierOnCooldownPrefab = Prefab("BarrierOnCooldownEffect", VFXAttributes.VFXPriority.Always);
            EffectCatalog.Add(CharacterBody.CommonAssets.barrierOnCooldownPrefab);
            EffectCatalog.Add(Prefab("OmniImpactVFX", VFXAttributes.VFXPriority.Medium));
            NetworkSoundEventCatalog.Add("Play_item_proc_crit_cooldown");
            NetworkSoundEventCatalog.Add("Play_UI_item_land");
            Body("CommandoBody", survivor: true, flier: false);
            Body("Drone1Body", survivor: false, flier: true);
        }

        // A body prefab: the body, its aim and inputs, its equipment slot and interaction driver.
        internal static GameObject Body(string name, bool survivor, bool flier)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.bodyIndex = (BodyIndex)BodyCatalog.prefabs.Count;
            body.isFlier = flier;
            go.AddComponent<InputBankTest>();
            go.AddComponent<EquipmentSlot>();
            go.AddComponent<InteractionDriver>();
            BodyCatalog.prefabs.Add(go);
            if (survivor) SurvivorCatalog.defs.Add(new SurvivorDef { bodyPrefab = go, survivorIndex = (SurvivorIndex)SurvivorCatalog.defs.Count });
            return go;
        }

        internal static GameObject Prefab(string name, VFXAttributes.VFXPriority priority)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<VFXAttributes>().vfxPriority = priority;
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }
}
