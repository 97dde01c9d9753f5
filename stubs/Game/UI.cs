// Stand-in for the game's UI (RoR2, RoR2.UI) and its MMHOOK hooks (On.*): the event system, the
// game's buttons, lobby rules and carousels, pickers, scroll helpers, tooltips and icons, the HUD
// with its chat, the screens, and the pickup, item, equipment and drone catalogs.
using System.Collections.Generic;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum DroneIndex { None = -1 }

    public struct PickupIndex
    {
        public int value;
        public PickupIndex(int value) { this.value = value; }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
    }

    public class PickupDef
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
    }

    public class ItemDef
    {
        public string nameToken, descriptionToken, pickupToken;
    }

    public class EquipmentDef
    {
        public string nameToken, descriptionToken, pickupToken;
    }

    public class DroneDef
    {
        public string nameToken, descriptionToken, pickupToken;
    }

    public static class PickupCatalog
    {
        internal static readonly List<PickupDef> defs = new List<PickupDef>();
        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < defs.Count ? defs[index.value] : null;
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> defs = new List<ItemDef>();
        public static ItemDef GetItemDef(ItemIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public static class EquipmentCatalog
    {
        internal static readonly List<EquipmentDef> defs = new List<EquipmentDef>();
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public static class DroneCatalog
    {
        internal static readonly List<DroneDef> defs = new List<DroneDef>();
        public static DroneDef GetDroneDef(DroneIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public class DroneScrapperPickerPanel : MonoBehaviour
    {
        public struct Option
        {
            public DroneIndex droneIndex;
        }

        public UIElementAllocator<MPButton> buttonAllocator;

        private void Awake() => On.RoR2.DroneScrapperPickerPanel.awake.Build(s => { })(this);

        public void SetPickupOptions(Option[] options) =>
            On.RoR2.DroneScrapperPickerPanel.setPickupOptions.Build((s, o) => s.buttonAllocator?.AllocateElements(o.Length))(this, options);
    }
}

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        // Menus that want the cursor (pause screen, pickers, main menu) count themselves here.
        public int cursorOpenerCount;
        public bool isCursorVisible => cursorOpenerCount > 0;
        public MPButton currentSelectedButton;

        /// <summary>
        /// Only validates the selection; Unity's EventSystem.Update also updates and runs the
        /// current input module, so no pointer, navigation or submit events are raised by this
        /// stub.
        /// </summary>
        protected override void Update() => ValidateCurrentSelectedGameobject();

        // The game keeps a selection only while the pointer is over it.
        public void ValidateCurrentSelectedGameobject() => On.RoR2.UI.MPEventSystem.validate.Build(s =>
        {
            MPButton b = s.currentSelectedGameObject ? s.currentSelectedGameObject.GetComponent<MPButton>() : null;
            if (b && !b.isPointerInside) { s.SetSelectedGameObject(null); b = null; }
            s.currentSelectedButton = b;
        })(this);
    }

    public class MPButton : Button
    {
        public static bool isIgnore;
        public bool disableGamepadClick;
        public bool disallowSelection;
        public bool CanBeSelected() => !disallowSelection && IsInteractable();
        public void InvokeClick() => onClick.Invoke();
    }

    public class HGButton : MPButton
    {
        public bool hovering;
        public void SetHovering() => hovering = true;
        public override void OnPointerExit(PointerEventData eventData) =>
            On.RoR2.UI.HGButton.onPointerExit.Build((s, e) => { s.hovering = false; s.BaseExit(e); })(this, eventData);
        private void BaseExit(PointerEventData e) => base.OnPointerExit(e);
    }

    public class RuleDef
    {
        public string globalName;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
    }

    public class RuleChoiceDef
    {
        public string globalName, tooltipNameToken;
        public RuleDef ruleDef;
    }

    // A lobby rule choice: a click votes for it, or with cycleThroughOptions moves the rule to its next choice.
    public class RuleChoiceController : MonoBehaviour
    {
        public RuleChoiceDef choiceDef;
        public bool canVote;
        public bool cycleThroughOptions;
        public int votes;

        public void OnClick() => On.RoR2.UI.RuleChoiceController.onClick.Build(s =>
        {
            if (!s.canVote || s.choiceDef == null) return;
            if (!s.cycleThroughOptions) { s.votes++; return; }
            List<RuleChoiceDef> c = s.choiceDef.ruleDef.choices;
            s.choiceDef = c[(c.IndexOf(s.choiceDef) + 1) % c.Count];
        })(this);
    }

    public class CarouselController : MonoBehaviour
    {
        public string[] choices;
        public int selectionIndex;
        public void MoveCarousel(int direction) => selectionIndex = Mathf.Clamp(selectionIndex + direction, 0, choices.Length - 1);
        public void BoolCarousel() => selectionIndex = selectionIndex == 0 ? 1 : 0;
    }

    // Makes as many elements from the prefab, under the container, as asked for.
    public class UIElementAllocator<T> where T : Component
    {
        private readonly RectTransform container;
        private readonly GameObject prefab;
        private readonly List<T> list = new List<T>();

        public UIElementAllocator(RectTransform container, GameObject prefab) { this.container = container; this.prefab = prefab; }

        public IReadOnlyList<T> elements => list;

        public void AllocateElements(int count)
        {
            while (list.Count > count) { Object.Destroy(list[list.Count - 1].gameObject); list.RemoveAt(list.Count - 1); }
            while (list.Count < count)
            {
                GameObject e = Object.Instantiate(prefab, container, false);
                e.SetActive(true);
                list.Add(e.GetComponent<T>());
            }
        }
    }

    public class PickupPickerPanel : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public UIElementAllocator<MPButton> buttonAllocator;

        private void Awake() => On.RoR2.UI.PickupPickerPanel.awake.Build(s => { })(this);

        public void SetPickupOptions(Option[] options) =>
            On.RoR2.UI.PickupPickerPanel.setPickupOptions.Build((s, o) => s.buttonAllocator?.AllocateElements(o.Length))(this, options);
    }

    public class RemoteOperationDronePickerPanel : MonoBehaviour
    {
        private void Awake() => On.RoR2.UI.RemoteOperationDronePickerPanel.awake.Build(s => { })(this);
    }

    // Scrolls its list so that the selection is in view.
    public class ScrollToSelection : MonoBehaviour
    {
        private void Update() => On.RoR2.UI.ScrollToSelection.update.Build(s =>
        {
            ScrollRect scroll = s.GetComponent<ScrollRect>();
            GameObject sel = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (!scroll || !sel || !sel.transform.IsChildOf(scroll.content)) return;
            float y = -scroll.content.InverseTransformPoint(sel.transform.position).y;
            float range = scroll.content.rect.height - scroll.viewport.rect.height;
            if (range > 0f) scroll.verticalNormalizedPosition = Mathf.Clamp01(1f - y / range);
        })(this);
    }

    public class HGScrollRectHelper : MonoBehaviour
    {
        public float idealVerticalNormalizedPosition;
        public float scrollbarVelocity;

        public void ScrollToShowMe(MPButton button) => On.RoR2.UI.HGScrollRectHelper.scrollToShowMe.Build((s, b) =>
        {
            ScrollRect scroll = s.GetComponent<ScrollRect>();
            if (scroll && b) s.idealVerticalNormalizedPosition = scroll.verticalNormalizedPosition = 0f;
        })(this, button);
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken, bodyToken;
        public bool tooltipIsAvailable => !string.IsNullOrEmpty(titleToken) || !string.IsNullOrEmpty(bodyToken);
        public string titleText => Language.GetString(titleToken);
        public string bodyText => Language.GetString(bodyToken);
    }

    public class ItemIcon : MonoBehaviour
    {
        public TooltipProvider tooltipProvider;
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public TooltipProvider tooltipProvider;
    }

    public class ItemInventoryDisplay : MonoBehaviour { }

    // The chat: its log fades when idle and scrolls.
    public class ChatBox : MonoBehaviour
    {
        public CanvasGroup fadeGroup;
        public RectTransform standardChatboxRect, expandedChatboxRect;
        public TMP_InputField messagesText;
        public ScrollRect scrollRect;

        public void ScrollToBottom() { if (scrollRect && scrollRect.content) scrollRect.verticalNormalizedPosition = 0f; }

        private void Update() { if (fadeGroup) fadeGroup.alpha = Mathf.Max(0f, fadeGroup.alpha - Time.unscaledDeltaTime); }
    }

    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instances = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;
        public CameraRigController cameraRigController;
        public GameObject scoreboardPanel;
        public ItemInventoryDisplay itemInventoryDisplay;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
    }

    public class PauseScreenController : MonoBehaviour { }
    public class MainMenuController : MonoBehaviour { }
    public class CharacterSelectController : MonoBehaviour { }
    public class GameEndReportPanelController : MonoBehaviour { }
    public class EclipseRunScreenController : MonoBehaviour { }
    public class InfiniteTowerMenuController : MonoBehaviour { }
    public class WeeklyRunScreenController : MonoBehaviour { }

    public class InputSourceFilter : MonoBehaviour
    {
        public enum InputSource { MouseAndKeyboard, Gamepad }
        public GameObject[] objectsToFilter;
        public InputSource requiredInputSource;
        public MPEventSystem eventSystem;
    }
}

namespace On.RoR2
{
    using global::RoR2;

    public static partial class DroneScrapperPickerPanel
    {
        public delegate void orig_SetPickupOptions(global::RoR2.DroneScrapperPickerPanel self, global::RoR2.DroneScrapperPickerPanel.Option[] options);
        public delegate void hook_SetPickupOptions(orig_SetPickupOptions orig, global::RoR2.DroneScrapperPickerPanel self, global::RoR2.DroneScrapperPickerPanel.Option[] options);
        internal static readonly HookChain<orig_SetPickupOptions, hook_SetPickupOptions> setPickupOptions = new((o, h) => (s, a) => h(o, s, a));
        public static event hook_SetPickupOptions SetPickupOptions { add => setPickupOptions.Add(value); remove => setPickupOptions.Remove(value); }
    }
}

namespace On.RoR2.UI
{
    using global::RoR2.UI;
    using UnityEngine.EventSystems;

    public static class MPEventSystem
    {
        public delegate void orig_ValidateCurrentSelectedGameobject(global::RoR2.UI.MPEventSystem self);
        public delegate void hook_ValidateCurrentSelectedGameobject(orig_ValidateCurrentSelectedGameobject orig, global::RoR2.UI.MPEventSystem self);
        internal static readonly HookChain<orig_ValidateCurrentSelectedGameobject, hook_ValidateCurrentSelectedGameobject> validate = new((o, h) => s => h(o, s));
        public static event hook_ValidateCurrentSelectedGameobject ValidateCurrentSelectedGameobject { add => validate.Add(value); remove => validate.Remove(value); }
    }

    public static class HGButton
    {
        public delegate void orig_OnPointerExit(global::RoR2.UI.HGButton self, PointerEventData eventData);
        public delegate void hook_OnPointerExit(orig_OnPointerExit orig, global::RoR2.UI.HGButton self, PointerEventData eventData);
        internal static readonly HookChain<orig_OnPointerExit, hook_OnPointerExit> onPointerExit = new((o, h) => (s, e) => h(o, s, e));
        public static event hook_OnPointerExit OnPointerExit { add => onPointerExit.Add(value); remove => onPointerExit.Remove(value); }
    }

    public static class RuleChoiceController
    {
        public delegate void orig_OnClick(global::RoR2.UI.RuleChoiceController self);
        public delegate void hook_OnClick(orig_OnClick orig, global::RoR2.UI.RuleChoiceController self);
        internal static readonly HookChain<orig_OnClick, hook_OnClick> onClick = new((o, h) => s => h(o, s));
        public static event hook_OnClick OnClick { add => onClick.Add(value); remove => onClick.Remove(value); }
    }

    public static partial class PickupPickerPanel
    {
        public delegate void orig_SetPickupOptions(global::RoR2.UI.PickupPickerPanel self, global::RoR2.UI.PickupPickerPanel.Option[] options);
        public delegate void hook_SetPickupOptions(orig_SetPickupOptions orig, global::RoR2.UI.PickupPickerPanel self, global::RoR2.UI.PickupPickerPanel.Option[] options);
        internal static readonly HookChain<orig_SetPickupOptions, hook_SetPickupOptions> setPickupOptions = new((o, h) => (s, a) => h(o, s, a));
        public static event hook_SetPickupOptions SetPickupOptions { add => setPickupOptions.Add(value); remove => setPickupOptions.Remove(value); }
    }

    public static class ScrollToSelection
    {
        public delegate void orig_Update(global::RoR2.UI.ScrollToSelection self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.ScrollToSelection self);
        internal static readonly HookChain<orig_Update, hook_Update> update = new((o, h) => s => h(o, s));
        public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
    }

    public static class HGScrollRectHelper
    {
        public delegate void orig_ScrollToShowMe(global::RoR2.UI.HGScrollRectHelper self, global::RoR2.UI.MPButton button);
        public delegate void hook_ScrollToShowMe(orig_ScrollToShowMe orig, global::RoR2.UI.HGScrollRectHelper self, global::RoR2.UI.MPButton button);
        internal static readonly HookChain<orig_ScrollToShowMe, hook_ScrollToShowMe> scrollToShowMe = new((o, h) => (s, b) => h(o, s, b));
        public static event hook_ScrollToShowMe ScrollToShowMe { add => scrollToShowMe.Add(value); remove => scrollToShowMe.Remove(value); }
    }
}
