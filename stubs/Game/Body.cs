// Stand-in for the game (RoR2, EntityStates) and its MMHOOK hooks (On.*): bodies, masters, aim,
// equipment and skill states. A body's aim is its InputBankTest; the camera aim ray comes from the
// camera rig that follows the body.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void }
    public enum BodyIndex { None = -1 }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class InputBankTest : MonoBehaviour
    {
        /// <summary>
        /// Only the current state is kept here: PushState doesn't keep the previous frame's state,
        /// so there is nothing like the game's justPressed or justReleased.
        /// </summary>
        public class ButtonState
        {
            public bool down;
            public void PushState(bool newState) => down = newState;
        }

        public readonly ButtonState skill1 = new ButtonState(), skill2 = new ButtonState(), skill3 = new ButtonState(),
            skill4 = new ButtonState(), jump = new ButtonState();
        public Vector3 aimOrigin;
        /// <summary>
        /// A plain field in this stub, so a stored direction stays as given; in the game, setting
        /// aimDirection stores the normalized vector.
        /// </summary>
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        public struct AimRayInfo
        {
            public Ray ray;
            public InputBankTest inputBank;
            public AimRayInfo(Ray ray, InputBankTest inputBank) { this.ray = ray; this.inputBank = inputBank; }
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isFlier;
        public CharacterMaster master;
        /// <summary>
        /// Each of these looks the component up again on every read in this stub, so components
        /// added after the body wakes are found; the game's CharacterBody caches them when it
        /// wakes.
        /// </summary>
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public bool hasEffectiveAuthority => master && master.playerCharacterMasterController
            ? master.playerCharacterMasterController.hasEffectiveAuthority : UnityEngine.Networking.NetworkServer.active;

        public static class CommonAssets
        {
            public static GameObject barrierOnCooldownPrefab;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class HealthComponent : MonoBehaviour
    {
        public bool godMode;
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public static IReadOnlyList<CharacterMaster> readOnlyInstancesList => instances;
        public GameObject bodyPrefab;
        private CharacterBody body;

        public CharacterBody GetBody() => body;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        // Replaces the body with one of another kind where it stands.
        public void TransformBody(string bodyName)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) return;
            Vector3 position = body ? body.transform.position : transform.position;
            Quaternion rotation = body ? body.transform.rotation : Quaternion.identity;
            bodyPrefab = prefab;
            SpawnBody(position, rotation);
        }

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (body) Destroy(body.gameObject);
            body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.gameObject.SetActive(true);
            body.GetComponent<EntityStateMachine>()?.SetState(new EntityStates.SpawnState());
            ModelSkinController skins = body.modelLocator ? body.modelLocator.modelTransform.GetComponent<ModelSkinController>() : null;
            if (skins) skins.StartCoroutine(skins.ApplySkinAsync(0, SkinLoadPriority.Normal));
            body.master = this;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedMaster == this && user.cameraRigController) user.cameraRigController.target = body.gameObject;
            return body;
        }
    }

    // The player's master: each frame its Update turns the player's input into the body's inputs.
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public bool hasEffectiveAuthority => networkUser && networkUser.localUser != null;
        public InputBankTest bodyInputs => master && master.GetBody() ? master.GetBody().inputBank : null;
        public bool bodyIsFlier => master && master.GetBody() && master.GetBody().isFlier;

        private void Update() => On.RoR2.PlayerCharacterMasterController.update.Build(s => s.ReadInput())(this);

        // The move axes, turned from the view's yaw into the world.
        private void ReadInput()
        {
            // Only moveVector is filled in this stub; the game's controller also sets the body's
            // aim and pushes the skill, jump and sprint buttons from the player's input each
            // frame.
            InputBankTest input = bodyInputs;
            if (!input || !hasEffectiveAuthority) return;
            Rewired.Player player = networkUser.localUser.inputPlayer;
            Vector3 move = new Vector3(player.GetAxis(0), 0f, player.GetAxis(1));
            CameraRigController rig = networkUser.localUser.cameraRigController;
            if (rig && rig.sceneCam) move = Quaternion.Euler(0f, rig.sceneCam.transform.eulerAngles.y, 0f) * move;
            input.moveVector = move;
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => instances;
        public LocalUser localUser;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
    }

    public class PurchaseInteraction : MonoBehaviour { }

    // Finds what the body can interact with: the nearest interactable within reach.
    public class InteractionDriver : MonoBehaviour
    {
        public float maxDistance = 3f;

        /// <summary>
        /// Only PurchaseInteraction objects count here, picked by distance alone; the game's driver
        /// considers any interactable and favours the one the aim ray points at.
        /// </summary>
        public GameObject FindBestInteractableObject()
        {
            GameObject best = null;
            float bestDistance = maxDistance;
            foreach (PurchaseInteraction p in FindObjectsOfType<PurchaseInteraction>())
            {
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d <= bestDistance) { best = p.gameObject; bestDistance = d; }
            }
            return best;
        }
    }

    public enum SurvivorIndex { None = -1 }

    public class SurvivorDef
    {
        public GameObject bodyPrefab;
        public SurvivorIndex survivorIndex;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> defs = new List<SurvivorDef>();

        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex bodyIndex)
        {
            foreach (SurvivorDef def in defs)
                if (def.bodyPrefab.GetComponent<CharacterBody>().bodyIndex == bodyIndex) return def.survivorIndex;
            return SurvivorIndex.None;
        }
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();

        public static GameObject FindBodyPrefab(string bodyName) => prefabs.Find(p => p.name == bodyName);
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;
        public Camera sceneCam;
        public Camera uiCam;
        public GameObject target;

        // The rig's cameras: the scene camera, and the UI camera under it.
        private void Awake()
        {
            var scene = new GameObject("Scene Camera") { tag = "MainCamera" };
            scene.transform.SetParent(transform, false);
            sceneCam = scene.AddComponent<Camera>();
            sceneCam.cullingMask = ~(1 << 5);
            var ui = new GameObject("UI Camera");
            ui.transform.SetParent(scene.transform, false);
            uiCam = ui.AddComponent<Camera>();
            uiCam.cullingMask = 1 << 5;
            uiCam.depth = 1f;
        }

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Ray GetAimRay() => inputBank.GetAimRay();

        public InputBankTest.AimRayInfo GetCameraAimRay() =>
            On.RoR2.EquipmentSlot.getCameraAimRay.Build(s => s.CameraAimRay())(this);

        private InputBankTest.AimRayInfo CameraAimRay() => new InputBankTest.AimRayInfo(EntityStates.BaseState.CameraRay(characterBody, GetAimRay()), inputBank);
    }
}

namespace EntityStates
{
    using RoR2;

    public class EntityState
    {
        public GameObject gameObject;
        public EntityStateMachine outer;
        public float age;
        public bool isAuthority => characterBody && characterBody.hasEffectiveAuthority;
        public virtual void OnEnter() { }
        public virtual void Update() { age += Time.deltaTime; }
        public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
        public InputBankTest inputBank => gameObject ? gameObject.GetComponent<InputBankTest>() : null;
        public Transform transform => gameObject.transform;
    }

    public class BaseState : EntityState
    {
        public Ray GetAimRay() => On.EntityStates.BaseState.getAimRay.Build(s => s.AimRay())(this);

        public InputBankTest.AimRayInfo GetCameraAimRay() =>
            On.EntityStates.BaseState.getCameraAimRay.Build(s => new InputBankTest.AimRayInfo(CameraRay(s.characterBody, s.GetAimRay()), s.inputBank))(this);

        public InputBankTest.AimRayInfo GetCameraAimRay(string muzzleName) =>
            On.EntityStates.BaseState.getCameraAimRay_string.Build((s, m) => new InputBankTest.AimRayInfo(CameraRay(s.characterBody, s.GetAimRay()), s.inputBank))(this, muzzleName);

        private Ray AimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

        // The ray through the middle of the view of the camera that follows the body; the aim ray
        // when no camera follows it.
        internal static Ray CameraRay(CharacterBody body, Ray aim)
        {
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                if (body && rig.target == body.gameObject && rig.sceneCam)
                    return new Ray(rig.sceneCam.transform.position, rig.sceneCam.transform.forward);
            return aim;
        }
    }
}

namespace On.EntityStates
{
    using global::RoR2;
    using UnityEngine;

    public static class BaseState
    {
        public delegate Ray orig_GetAimRay(global::EntityStates.BaseState self);
        public delegate Ray hook_GetAimRay(orig_GetAimRay orig, global::EntityStates.BaseState self);
        public delegate InputBankTest.AimRayInfo orig_GetCameraAimRay(global::EntityStates.BaseState self);
        public delegate InputBankTest.AimRayInfo hook_GetCameraAimRay(orig_GetCameraAimRay orig, global::EntityStates.BaseState self);
        public delegate InputBankTest.AimRayInfo orig_GetCameraAimRay_string(global::EntityStates.BaseState self, string muzzleName);
        public delegate InputBankTest.AimRayInfo hook_GetCameraAimRay_string(orig_GetCameraAimRay_string orig, global::EntityStates.BaseState self, string muzzleName);

        internal static readonly HookChain<orig_GetAimRay, hook_GetAimRay> getAimRay = new((o, h) => s => h(o, s));
        internal static readonly HookChain<orig_GetCameraAimRay, hook_GetCameraAimRay> getCameraAimRay = new((o, h) => s => h(o, s));
        internal static readonly HookChain<orig_GetCameraAimRay_string, hook_GetCameraAimRay_string> getCameraAimRay_string = new((o, h) => (s, m) => h(o, s, m));

        public static event hook_GetAimRay GetAimRay { add => getAimRay.Add(value); remove => getAimRay.Remove(value); }
        public static event hook_GetCameraAimRay GetCameraAimRay { add => getCameraAimRay.Add(value); remove => getCameraAimRay.Remove(value); }
        public static event hook_GetCameraAimRay_string GetCameraAimRay_string { add => getCameraAimRay_string.Add(value); remove => getCameraAimRay_string.Remove(value); }
    }
}

namespace On.RoR2
{
    using global::RoR2;

    public static class PlayerCharacterMasterController
    {
        public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);
        internal static readonly HookChain<orig_Update, hook_Update> update = new((o, h) => s => h(o, s));
        public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
    }

    public static class EquipmentSlot
    {
        public delegate InputBankTest.AimRayInfo orig_GetCameraAimRay(global::RoR2.EquipmentSlot self);
        public delegate InputBankTest.AimRayInfo hook_GetCameraAimRay(orig_GetCameraAimRay orig, global::RoR2.EquipmentSlot self);
        internal static readonly HookChain<orig_GetCameraAimRay, hook_GetCameraAimRay> getCameraAimRay = new((o, h) => s => h(o, s));
        public static event hook_GetCameraAimRay GetCameraAimRay { add => getCameraAimRay.Add(value); remove => getCameraAimRay.Remove(value); }
    }
}
