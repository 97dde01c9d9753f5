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
                // This stub only records the "pack/type" name for each allowed type, whereas the
                // game's helper loads the pack's assets of that type through Addressables.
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
            KeyItemCatalog.defs.Add(new KeyItemDef { name = "CursedBook", nameToken = "KEYITEM_CURSEDBOOK_NAME" });
            CursedBookSpellCatalog.defs.Add(new CursedBookSpellDef { name = "Fireball", nameToken = "CURSEDBOOK_FIREBALL_NAME" });
            Language.strings["KEYITEM_CURSEDBOOK_NAME"] = "Hallowed Concepts";
            Language.strings["CURSEDBOOK_FIREBALL_NAME"] = "Fireball";
            Body("CommandoBody", survivor: true, flier: false);
            Body("Drone1Body", survivor: false, flier: true);
            Body("Enforcer2Body", survivor: true, flier: false);
            Body("PolymorphLemurianBody", survivor: false, flier: false);
            GameObject acolyte = Body("AcolyteBody", survivor: true, flier: false);
            AcolyteBodySwapController swap = acolyte.AddComponent<AcolyteBodySwapController>();
            Transform model = acolyte.GetComponent<ModelLocator>().modelTransform;
            swap.acolyteModel = model.Find("Form").gameObject;
            swap.acolyteModel.name = "AcolyteForm";
            swap.reaperModel = Arms(model, "ReaperForm");
            swap.reaperModel.SetActive(false);
            // Pickup 0 is an item, pickup 1 an equipment whose description has no text in this
            // language (its pickup text stands in); drone 0.
            foreach (string text in new[] { "Syringe", "Attack speed", "Fuel Array", "Blasts", "Gunner Drone", "Shoots" })
                Language.strings[text.ToUpperInvariant()] = text;
            ItemCatalog.defs.Add(new ItemDef { nameToken = "SYRINGE", descriptionToken = "ATTACK SPEED" });
            EquipmentCatalog.defs.Add(new EquipmentDef { nameToken = "FUEL ARRAY", descriptionToken = "FUEL ARRAY DESC", pickupToken = "BLASTS" });
            PickupCatalog.defs.Add(new PickupDef { itemIndex = 0 });
            PickupCatalog.defs.Add(new PickupDef { equipmentIndex = 0 });
            DroneCatalog.defs.Add(new DroneDef { nameToken = "GUNNER DRONE", descriptionToken = "SHOOTS" });
        }

        // A model form: two arms, each with its hand, drawn by a renderer under the hand.
        private static GameObject Arms(Transform model, string name)
        {
            var form = new GameObject(name);
            form.transform.SetParent(model, false);
            foreach (string side in new[] { "L", "R" })
            {
                var arm = new GameObject("LowerArm" + side);
                arm.transform.SetParent(form.transform, false);
                arm.transform.localPosition = new Vector3(side == "L" ? -0.3f : 0.3f, 1.2f, 0f);
                var hand = new GameObject("Hand" + side);
                hand.transform.SetParent(arm.transform, false);
                hand.transform.localPosition = new Vector3(0f, -0.25f, 0f);
                var mesh = new GameObject("HandMesh" + side);
                mesh.transform.SetParent(hand.transform, false);
                mesh.transform.localPosition = new Vector3(0f, -0.05f, 0f);
                mesh.AddComponent<SkinnedMeshRenderer>();
            }
            return form;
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
            go.AddComponent<HealthComponent>();
            go.AddComponent<EntityStateMachine>().customName = "Body";
            var model = new GameObject("mdl" + name.Replace("Body", ""));
            model.transform.SetParent(go.transform, false);
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            Arms(model.transform, "Form");
            model.AddComponent<AimAnimator>();
            var skin = new SkinDef { name = "skin" + name + "Default", material = new Material { name = "mat" + name } };
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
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
