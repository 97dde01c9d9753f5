// Stand-in for the game (RoR2, RoR2.Items, RoR2.CharacterAI, EntityStates) and its MMHOOK hooks
// (On.*): state machines and the states the plug-in looks for, the Acolyte's two forms, models and
// skins, key items, directors and AI, layers, and the picker panels.
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    // Runs one state at a time; a state that has ended hands on to its next one.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityState state;

        public static EntityStateMachine FindByCustomName(GameObject go, string name)
        {
            foreach (EntityStateMachine m in go.GetComponents<EntityStateMachine>()) if (m.customName == name) return m;
            return null;
        }

        public void SetState(EntityState newState)
        {
            // The state being replaced gets no OnExit call here, unlike the game's machine, which
            // ends the old state before the new one's OnEnter.
            state = newState;
            state.outer = this;
            state.gameObject = gameObject;
            state.OnEnter();
        }

        /// <summary>
        /// This machine drives its state from Update alone, while the game's EntityStateMachine
        /// also calls the state's FixedUpdate on each physics step.
        /// </summary>
        private void Update() => state?.Update();
    }

    public class AimAnimator : MonoBehaviour { }

    public class SkinDef : Object
    {
        public Material material;
    }

    public enum SkinLoadPriority { Low, Normal, High }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;

        // Loads the skin over a few frames, then puts its material on every renderer of the model.
        public IEnumerator ApplySkinAsync(int skinIndex, SkinLoadPriority priority)
        {
            yield return null;
            yield return null;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = skins[skinIndex].material;
        }
    }

    // The Acolyte's two forms live in one model; a swap shows one and hides the other while the
    // body's state machine plays the transformation.
    public class AcolyteBodySwapController : MonoBehaviour
    {
        public bool isReaperForm;
        public GameObject acolyteModel;
        public GameObject reaperModel;

        public void SwapBody() => Swap(true, new EntityStates.Acolyte.BodySwap());
        public void UnswapBody() => Swap(false, new EntityStates.Acolyte.Return());

        private void Swap(bool reaper, EntityState transformation)
        {
            isReaperForm = reaper;
            if (reaperModel) reaperModel.SetActive(reaper);
            if (acolyteModel) acolyteModel.SetActive(!reaper);
            EntityStateMachine.FindByCustomName(gameObject, "Body")?.SetState(transformation);
        }
    }

    public class AcolyteFormController : MonoBehaviour
    {
        private static readonly ConVar.BoolConVar cvInfiniteSoul = new ConVar.BoolConVar(false);
    }

    // Every director, switched on or off, is listed from its Awake to its OnDestroy.
    public class CombatDirector : MonoBehaviour
    {
        public static readonly List<CombatDirector> instancesList = new List<CombatDirector>();
        private void Awake() => instancesList.Add(this);
        private void OnDestroy() => instancesList.Remove(this);
    }

    public struct LayerIndex
    {
        public int intVal;
        public static readonly LayerIndex noDraw = new LayerIndex { intVal = 6 };
        public static readonly LayerIndex ui = new LayerIndex { intVal = 5 };
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string s) ? s : token;
        public static bool IsTokenInvalid(string token) => string.IsNullOrEmpty(token) || !strings.ContainsKey(token);
    }

    public enum KeyItemIndex { None = -1 }

    public class KeyItemDef : Object
    {
        public string nameToken;
    }

    public static class KeyItemCatalog
    {
        internal static readonly List<KeyItemDef> defs = new List<KeyItemDef>();
        public static KeyItemDef GetKeyItemDef(KeyItemIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public class KeyItemBodyBehavior : MonoBehaviour
    {
        public float cooldown;
        public virtual bool IsReadyToExecute() => cooldown <= 0f;
    }

    // The body's key item: the one it carries, and the behaviour that uses it.
    public class KeyItemSlot : MonoBehaviour
    {
        public KeyItemIndex keyItem = KeyItemIndex.None;
        public bool isDisabled;
        public KeyItemBodyBehavior bodyBehavior;
    }

    public enum CursedBookSpellIndex { None = -1 }

    public class CursedBookSpellDef : Object
    {
        public string nameToken;
    }

    public static class CursedBookSpellCatalog
    {
        internal static readonly List<CursedBookSpellDef> defs = new List<CursedBookSpellDef>();
        public static CursedBookSpellDef GetCursedBookSpellDef(CursedBookSpellIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

}

namespace RoR2.Items
{
    public class CursedBookSpellSlot
    {
        public CursedBookSpellIndex spellIndex;
        public int uses;
        public bool isConsumed;
    }

    // The book: its pages, one of them loaded.
    public class CursedBookBodyBehavior : KeyItemBodyBehavior
    {
        public readonly List<CursedBookSpellSlot> pages = new List<CursedBookSpellSlot>();
        public int currentPage;
        public CursedBookSpellSlot GetCurrentSpellSlot() => currentPage >= 0 && currentPage < pages.Count ? pages[currentPage] : null;
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour { }
}

namespace RoR2.ConVar
{
    public class BoolConVar
    {
        public bool value;
        public BoolConVar(bool value) { this.value = value; }
        public void SetBool(bool newValue) => value = newValue;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// Here a plain field that starts true and can be set by any code, unlike Unity's UNET
        /// NetworkServer.active, a read-only property that is true only while a server is running.
        /// </summary>
        public static bool active = true;
    }
}

namespace EntityStates
{
    public class GenericCharacterMain : BaseState { }

    // A state that lasts a while, then hands the machine back to the main state.
    public class TimedState : BaseState
    {
        protected float duration = 0.5f;
        public override void Update()
        {
            base.Update();
            if (age >= duration) outer.SetState(new GenericCharacterMain());
        }
    }

    public class SpawnState : TimedState { }
}

namespace EntityStates.Acolyte
{
    public class BodySwap : TimedState { }
    public class Return : TimedState { }
}

namespace EntityStates.Enforcer
{
    public class BaseShieldDashPrepCharge : TimedState { }
    public class ProxyShieldDash : TimedState { }
}

namespace On.RoR2
{
    public static partial class DroneScrapperPickerPanel
    {
        public delegate void orig_Awake(global::RoR2.DroneScrapperPickerPanel self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.DroneScrapperPickerPanel self);
        internal static readonly HookChain<orig_Awake, hook_Awake> awake = new((o, h) => s => h(o, s));
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
    }
}

namespace On.RoR2.UI
{
    public static partial class PickupPickerPanel
    {
        public delegate void orig_Awake(global::RoR2.UI.PickupPickerPanel self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.PickupPickerPanel self);
        internal static readonly HookChain<orig_Awake, hook_Awake> awake = new((o, h) => s => h(o, s));
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
    }

    public static class RemoteOperationDronePickerPanel
    {
        public delegate void orig_Awake(global::RoR2.UI.RemoteOperationDronePickerPanel self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.RemoteOperationDronePickerPanel self);
        internal static readonly HookChain<orig_Awake, hook_Awake> awake = new((o, h) => s => h(o, s));
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
    }
}
