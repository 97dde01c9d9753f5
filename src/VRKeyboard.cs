/*
 * Shows a world-space keyboard while the local user's event system has a TMP input field selected,
 * and types into that field. Tick runs on each application update. While the keyboard is closed,
 * Tick opens it for a newly selected field, building the panel the first time only. While it is
 * open, Tick types the hovered key when the right hand's primary button or the laser trigger goes
 * from up to down. GazeAt sets the hovered key from a ray, and Tick types whichever key it last
 * set.
 */
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.XR;

namespace VRMod
{
    // An on-screen keyboard in world space, open while a text field is selected: the key under the
    // gaze (or laser) is typed with A or the laser trigger; Enter types the line in and closes it.
    internal static class VRKeyboard
    {
        /// <summary>
        /// Each character becomes a key whose GameObject name is that character, and Type switches
        /// on that name, so a key's name is exactly what it types.
        /// </summary>
        private static readonly string[] Rows = { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm" };
        private const float KeySize = 100f;

        private static GameObject panel;
        private static TMP_InputField input;
        private static RectTransform hoveredKey;
        /// <summary>
        /// Holds the press state from the previous tick, so holding the button down types one key
        /// rather than one per frame.
        /// </summary>
        private static bool prevPress;

        /// <summary>
        /// Enter sets input to null, which makes this false even though the panel object stays.
        /// </summary>
        internal static bool IsOpen => panel && panel.activeSelf && input;

        internal static void Init()
        {
            RoR2Application.onUpdate += Tick;
        }

        /// <summary>The key under the ray, or null.</summary>
        internal static RectTransform GazeAt(Ray ray)
        {
            // Cleared before the check, so a ray that misses, or a closed keyboard, leaves no old
            // key for Tick to type.
            hoveredKey = null;
            if (!IsOpen) return null;
            foreach (Transform key in panel.transform)
                if (GazeSelect.Hit((RectTransform)key, ray, out _, out _)) hoveredKey = (RectTransform)key;
            return hoveredKey;
        }

        private static void Tick()
        {
            var es = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            GameObject sel = es ? es.currentSelectedGameObject : null;
            GazeSelect.UpdateLaserHand();
            if (!IsOpen)
            {
                // A keyboard whose field has gone is hidden.
                if (panel && panel.activeSelf) panel.SetActive(false);
                TMP_InputField selected = sel ? sel.GetComponent<TMP_InputField>() : null;
                if (selected) Open(selected);
                return;
            }
            var dev = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            bool press = (dev.isValid && dev.TryGetFeatureValue(CommonUsages.primaryButton, out bool a) && a) || GazeSelect.LaserTriggerHeld;
            // Types only on the rising edge of the press, and only while a key is hovered.
            if (press && !prevPress && hoveredKey) Type(hoveredKey.name, es);
            prevPress = press;
        }

        private static void Open(TMP_InputField target)
        {
            input = target;
            if (!panel) Build();
            panel.SetActive(true);
            // The panel is 11 by 5 key pitches. The rows reach 10.5 columns, with Back and Enter
            // ending there, and there are five rows with Space and Enter on the last one.
            UIFixes.CanvasToWorldSpace(panel, new Vector2(11 * KeySize, 5 * KeySize), new Vector3(0f, -0.6f, 1.5f), UIFixes.menuScale);
            // Counts the press still held from selecting the field as already down, so it does not
            // type the key under the ray on the next tick.
            prevPress = true;
            StaticLogger.LogInfo("[VR keyboard] Opened for '" + target.name + "'.");
        }

        private static void Type(string key, RoR2.UI.MPEventSystem es)
        {
            switch (key)
            {
                case "Enter":
                    input.onSubmit.Invoke(input.text);
                    panel.SetActive(false);
                    if (es) es.SetSelectedGameObject(null);
                    StaticLogger.LogInfo("[VR keyboard] Closed.");
                    input = null;
                    return;
                // Back on empty text does nothing.
                case "Back": if (input.text.Length > 0) input.text = input.text.Substring(0, input.text.Length - 1); return;
                case "Space": input.text += " "; return;
                default: input.text += key; return;
            }
        }

        // One key per character, in rows, then Back, Space and Enter on the last row.
        private static void Build()
        {
            panel = new GameObject("VRMod Keyboard", typeof(RectTransform));
            Object.DontDestroyOnLoad(panel);
            panel.AddComponent<Canvas>();
            for (int r = 0; r < Rows.Length; r++)
                for (int c = 0; c < Rows[r].Length; c++) Key(Rows[r][c].ToString(), c + r * 0.5f, r, 1f);
            Key("Back", 8.5f, 3, 2f);
            Key("Space", 2f, 4, 5f);
            Key("Enter", 7.5f, 4, 3f);
        }

        private static void Key(string name, float column, int row, float width)
        {
            var key = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)key.transform;
            rt.SetParent(panel.transform, false);
            // Eight units less than the 100-unit pitch leaves a gap between neighbouring keys.
            rt.sizeDelta = new Vector2(width * KeySize - 8f, KeySize - 8f);
            // Centres each key on the panel. For '1' (column 0, width 1), x = (0 + 0.5 − 5.5) ×
            // 100 = −500. For Enter (column 7.5, width 3), x = 350. Row 0 sits at y = 200 and row
            // 4 at y = −200.
            rt.anchoredPosition = new Vector2((column + width / 2f - 5.5f) * KeySize, (2f - row) * KeySize);
            key.AddComponent<UnityEngine.UI.Image>().color = new Color(0.1f, 0.1f, 0.12f, 0.9f);
            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(rt, false);
            var text = label.AddComponent<TextMeshProUGUI>();
            text.text = name;
            text.alignment = TextAlignmentOptions.Center;
        }
    }
}
