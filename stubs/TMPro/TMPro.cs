// Stand-in for TextMesh Pro (TMPro): text graphics that hold their text and its settings, and the
// text input field. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, BottomLeft = 1025, Bottom = 1026 }
    /// <summary>
    /// Only four modes exist in this stub; TextMesh Pro's TextOverflowModes also has ScrollRect,
    /// Page and Linked.
    /// </summary>
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        public string text { get; set; } = "";
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public SubmitEvent onSubmit { get; } = new SubmitEvent();
    }
}
