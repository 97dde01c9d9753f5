using HG;
using RoR2;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;
using VRMod.Inputs.Bindings;

namespace VRMod.Inputs
{
    /// <summary>
    /// Wrist panel on a hand's small HUD showing the held key item: its name, readiness and
    /// current spell page while held, short flash notes, and transient status notes.
    /// </summary>
    internal static class KeyItemIndicator
    {
        private static GameObject panel;

        private static TextMeshProUGUI text;

        private static Canvas hostCanvas;

        private static float flashUntil;

        private static string flashText;

        private static bool holdVisible;

        private static string statusText;

        /// <summary>Kind of the current flash note.</summary>
        private static string flashKind;

        /// <summary>Slot of the last Show or Flash, so a status change redraws the same readout.</summary>
        private static KeyItemSlot lastSlot;

        /// <summary>
        /// Show a transient note on the wrist panel while neither the hold readout nor a flash
        /// is up. Passing null clears it.
        /// </summary>
        internal static void SetStatus(string text)
        {
            statusText = text;
            // A hold or flash still showing is redrawn with its own slot.
            Refresh(lastSlot);
        }

        /// <summary>Show a short note about the key item for 1.5 seconds.</summary>
        internal static void Flash(KeyItemSlot slot, string what)
        {
            flashKind = what;
            flashUntil = Time.unscaledTime + 1.5f;
            Refresh(slot);
        }

        /// <summary>Flash line: the item, what happened, and the book's loaded element.</summary>
        private static string BuildFlashText(KeyItemSlot slot)
        {
            string name = ItemName(slot);
            // A used item shows only its name; the page line would describe the page loaded after
            // the use.
            if (flashKind == "Used")
            {
                return "<b>Used " + name + "</b>";
            }
            string element = CurrentElement(slot);
            return "<b>" + name + "</b>\n" + flashKind +
                   (element != null ? "   <color=#ffffff>" + element + "</color>" : "");
        }

        /// <summary>
        /// The book's current spell page with its remaining uses, or null when the slot
        /// holds no book.
        /// </summary>
        private static string CurrentElement(KeyItemSlot slot)
        {
            try
            {
                var book = slot ? slot.bodyBehavior as RoR2.Items.CursedBookBodyBehavior : null;
                if (book == null)
                {
                    return null;
                }
                var page = book.GetCurrentSpellSlot();
                if (page == null)
                {
                    // A book with no loaded page still reports a line, so a book is never shown
                    // the same as a plain item.
                    return "no page";
                }
                var def = CursedBookSpellCatalog.GetCursedBookSpellDef(page.spellIndex);
                string name = def && !string.IsNullOrEmpty(def.nameToken)
                    ? Language.GetString(def.nameToken)
                    : page.spellIndex.ToString();
                if (page.isConsumed)
                {
                    return name + " <color=#ff8080>(used up)</color>";
                }
                // A count of zero or less is left off rather than shown as ×0.
                return page.uses > 0 ? string.Format("{0} ×{1}", name, page.uses) : name;
            }
            catch
            {
                return null;
            }
        }

        internal static void Show(bool holding, KeyItemSlot slot)
        {
            holdVisible = holding;
            Refresh(slot);
        }

        private static void Refresh(KeyItemSlot slot)
        {
            lastSlot = slot;
            bool flashing = Time.unscaledTime < flashUntil;
            // Nothing to show: the panel is hidden but kept for reuse, and it is never created
            // just to stay hidden.
            if (!holdVisible && !flashing && statusText == null)
            {
                if (panel && panel.activeSelf)
                {
                    panel.SetActive(false);
                }
                return;
            }
            if (!Ensure())
            {
                return;
            }
            if (!panel.activeSelf)
            {
                panel.SetActive(true);
            }
            // A status note shows only while nothing else does.
            if (statusText != null && !holdVisible && !flashing)
            {
                text.text = statusText;
                return;
            }
            // Without a hold, a flash shows on its own.
            if (flashing && !holdVisible)
            {
                text.text = BuildFlashText(slot);
                return;
            }
            string suffix = "";
            try
            {
                if (slot)
                {
                    if (slot.isDisabled)
                    {
                        suffix = "  <color=#ff8080>disabled</color>";
                    }
                    else if (slot.bodyBehavior && !slot.bodyBehavior.IsReadyToExecute())
                    {
                        suffix = "  <color=#ffd070>recharging</color>";
                    }
                    else
                    {
                        suffix = "  <color=#90ff90>ready</color>";
                    }
                }
            }
            catch
            {
            }
            // A flash is checked only when Refresh runs; it does not clear itself once 1.5 s have
            // passed without another call.
            string body = flashing
                ? BuildFlashText(slot)
                : "<b>" + ItemName(slot) + "</b>" + suffix;
            // The loaded page is a split line under the item (the flash composes its own).
            string element = flashing ? null : CurrentElement(slot);
            if (element != null)
            {
                body += "\n<size=85%>Page: <color=#ffffff>" + element + "</color></size>";
            }
            // The binding hint goes last.
            text.text = body + "\n<size=80%>" + BindingResolver.KeyItemHint() + "</size>";
        }

        private static string ItemName(KeyItemSlot slot)
        {
            try
            {
                if (slot)
                {
                    var def = KeyItemCatalog.GetKeyItemDef(slot.keyItem);
                    if (def)
                    {
                        return Language.GetString(def.nameToken);
                    }
                }
            }
            catch
            {
            }
            return "Key item";
        }

        private static bool Ensure()
        {
            // Panel and host canvas are rebuilt together, so a destroyed canvas or panel leads to
            // a fresh pair.
            if (panel && hostCanvas)
            {
                return true;
            }
            if (!MotionControls.HandsReady)
            {
                return false;
            }
            var hand = MotionControls.GetHandBySide(true);
            var canvas = hand && hand.smallHud ? hand.smallHud.Canvas : null;
            if (!canvas)
            {
                return false;
            }
            if (panel)
            {
                // A panel left from an earlier canvas is destroyed so only one indicator exists.
                Object.Destroy(panel);
            }
            hostCanvas = canvas;
            panel = new GameObject("VRKeyItemIndicator", typeof(RectTransform));
            // Shares the canvas layer so whatever camera renders the hand HUD also renders the
            // panel.
            panel.layer = canvas.gameObject.layer;
            var rt = panel.transform as RectTransform;
            rt.SetParent(canvas.transform, false);
            rt.sizeDelta = new Vector2(560f, 160f);
            rt.localPosition = new Vector3(0f, 260f, 0f);
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
            var bg = panel.AddComponent<Image>();
            bg.color = new Color(0.05f, 0.05f, 0.07f, 0.75f);
            bg.raycastTarget = false;
            var go = new GameObject("Text", typeof(RectTransform)) { layer = panel.layer };
            var trt = go.transform as RectTransform;
            trt.SetParent(rt, false);
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(16f, 8f);
            trt.offsetMax = new Vector2(-16f, -8f);
            text = go.AddComponent<TextMeshProUGUI>();
            text.fontSize = 30f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(1f, 0.92f, 0.75f, 1f);
            text.enableWordWrapping = true;
            text.raycastTarget = false;
            try
            {
                // Match the game's own TMP font and material.
                var sample = RoR2Application.instance && RoR2Application.instance.mainCanvas
                    ? RoR2Application.instance.mainCanvas.GetComponentInChildren<TMP_Text>(true)
                    : null;
                if (sample && sample.font)
                {
                    text.font = sample.font;
                    if (sample.fontSharedMaterial)
                    {
                        text.fontSharedMaterial = sample.fontSharedMaterial;
                    }
                }
            }
            catch
            {
            }
            // Created hidden; Refresh activates it right after Ensure returns.
            panel.SetActive(false);
            StaticLogger.LogInfo("[VR key item] wrist indicator created.");
            return true;
        }
    }
}
