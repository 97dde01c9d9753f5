// Stand-in for the Unity engine's UI (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement):
// canvases, graphics, selectables, scroll lists, masks, textures, layers and scenes. No drawing: a
// graphic is its colour and its flags. (HG, the game's helper library, is here too: nothing of it is called.)
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Canvas : Behaviour
    {
        private static Material defaultMaterial;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool isRootCanvas => !transform.parent || !transform.parent.GetComponentInParent<Canvas>(true);
        public Canvas rootCanvas { get { Canvas c = this; foreach (Canvas p in GetComponentsInParent<Canvas>(true)) c = p; return c; } }
        public static Material GetDefaultCanvasMaterial() => defaultMaterial ? defaultMaterial : defaultMaterial = new Material { name = "Default UI Material" };
    }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public class CanvasRenderer : Component { }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot argument is dropped; a Unity sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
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

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action call) => listeners.Add(call);
        public void Invoke() { foreach (Action a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) => listeners.Add(call);
        public void Invoke(T arg) { foreach (Action<T> a in listeners.ToArray()) a(arg); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => !string.IsNullOrEmpty(name);
        /// <summary>
        /// Scenes compare by name here, so two loaded scenes that share a name are equal; Unity
        /// compares their handles instead.
        /// </summary>
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => (name ?? "").GetHashCode();
    }

    public static class SceneManager
    {
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => new Scene { name = Engine.ActiveScene };
        internal static void Changed(string from, string to) => activeSceneChanged?.Invoke(new Scene { name = from }, new Scene { name = to });
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Unset, this gives null; Unity's Graphic gives its default material instead.
        /// </summary>
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class Mask : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }

    // Every enabled selectable is listed in allSelectablesArray, as Unity keeps them.
    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
    {
        private static readonly List<Selectable> all = new List<Selectable>();
        public static Selectable[] allSelectablesArray => all.ToArray();
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public bool hasSelection { get; private set; }
        public bool isPointerInside { get; private set; }

        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            foreach (CanvasGroup g in GetComponentsInParent<CanvasGroup>(true)) if (!g.interactable) return false;
            return true;
        }

        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        protected virtual void OnEnable() => all.Add(this);
        protected virtual void OnDisable() => all.Remove(this);
        public virtual void OnSelect(BaseEventData eventData) => hasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => hasSelection = false;
        public virtual void OnPointerEnter(PointerEventData eventData) => isPointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => isPointerInside = false;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>
        /// Any pointer button clicks here; Unity's Button invokes onClick only for the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        private bool IsActive() => isActiveAndEnabled;
    }

    public class Scrollbar : Selectable
    {
        public float value { get; set; }
    }

    // A scroll list: its content moves inside its viewport; 0 is the bottom, 1 the top.
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool vertical { get; set; } = true;
        public Scrollbar verticalScrollbar { get; set; }
        public Scrollbar horizontalScrollbar { get; set; }
        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>
        /// Works from the content's anchored y alone, which agrees with Unity's bounds-based value
        /// only for content pinned to the top of the view. When the content is no taller than the
        /// view, it gives 0.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get
            {
                RectTransform view = viewport ? viewport : transform as RectTransform;
                float range = content.rect.height - view.rect.height;
                return range <= 0f ? 0f : 1f - content.anchoredPosition.y / range;
            }
            set
            {
                RectTransform view = viewport ? viewport : transform as RectTransform;
                float range = Math.Max(0f, content.rect.height - view.rect.height);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * range);
            }
        }
    }
}

namespace HG
{
    // Stand-in for the game's helper library (HG); nothing of it is called.
    public static class ArrayUtils { }
}
