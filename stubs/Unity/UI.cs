// Stand-in for the Unity engine's UI (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement):
// canvases, graphics, layers and scenes. No drawing: a graphic is its colour and its flags.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Canvas rootCanvas { get { Canvas c = this; foreach (Canvas p in GetComponentsInParent<Canvas>(true)) c = p; return c; } }
    }

    public struct LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => System.Linq.Enumerable.ToArray(Engine.AllObjects<T>(true));
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Engine.ActiveScene };
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine
{
    public class Sprite : Object { }
}

namespace TMPro
{
    // Stand-in for TextMesh Pro (TMPro): text graphics, which hold their text and its settings.
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, BottomLeft = 1025, Bottom = 1026 }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace HG
{
    // Stand-in for the game's helper library (HG); nothing of it is called.
    public static class ArrayUtils { }
}
