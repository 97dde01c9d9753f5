// Stand-in for the Unity engine (UnityEngine): objects, game objects and components. A destroyed
// object compares equal to null, as in Unity; Destroy takes effect at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the scene in memory: each GameObject registers with Engine on creation, holds its
    /// Transform in its component list, and answers component queries from that list or by walking
    /// its Transform hierarchy, while Object's bool conversion and == treat a destroyed object as
    /// null.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        /// <summary>
        /// RuntimeHelpers.GetHashCode can repeat for different live objects, so these IDs are not
        /// guaranteed unique as Unity's instance IDs are.
        /// </summary>
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is null ? destroyed : ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float delay) { if (obj) Engine.QueueDestroy(obj, delay); }
        public static void DestroyImmediate(Object obj) { if (obj) Engine.DestroyNow(obj); }
        /// <summary>
        /// Marks the root of the hierarchy even when given a child; Unity applies DontDestroyOnLoad
        /// only to root objects and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go) go.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go) { go.transform.position = position; go.transform.rotation = rotation; }
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.AllObjects<T>(false).ToArray();
        public static Object[] FindObjectsOfType(Type type) => Engine.AllObjects<Object>(false).Where(type.IsInstanceOfType).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        private bool active = true;
        private readonly string sceneName = Engine.ActiveScene;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.Register(this);
            bool rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when a tag not defined in the
        /// project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        public SceneManagement.Scene scene => new SceneManagement.Scene { name = transform.root.gameObject.dontDestroyOnLoad ? "DontDestroyOnLoad" : transform.root.gameObject.sceneName };
        internal void SetActiveSilently(bool value) => active = value;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Components named by [RequireComponent] on the type are not added here, unlike Unity,
        /// which adds them automatically.
        /// </summary>
        public Component AddComponent(Type type)
        {
            // As Unity does for the UI components that require one, the Transform becomes a RectTransform.
            if ((typeof(Canvas).IsAssignableFrom(type) || typeof(UI.Graphic).IsAssignableFrom(type)) && transform is not RectTransform)
            {
                int i = components.IndexOf(transform);
                components[i] = transform = transform.ToRect();
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        // This object and its descendants, depth first; inactive ones (and what is under them) only when asked.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.Walk(includeInactive)) yield return g;
        }

        /// <summary>
        /// Matches the whole name only; Unity's GameObject.Find also accepts a path with '/'
        /// between parent and child names.
        /// </summary>
        public static GameObject Find(string name) => Engine.AllObjects<GameObject>(false).FirstOrDefault(g => g.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; Engine.Refresh(gameObject); }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject && gameObject.activeInHierarchy;
    }

    // No rendering: a renderer is its enabled flag.
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// material and sharedMaterial are unrelated properties here; in Unity, reading material
        /// clones the shared material for this renderer.
        /// </summary>
        public Material material { get; set; }
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class Light : Behaviour { }
    public class Material : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, int> ints = new System.Collections.Generic.Dictionary<string, int>();
        public Material() { }
        public Material(Material source) { name = source.name; renderQueue = source.renderQueue; foreach (var p in source.ints) ints[p.Key] = p.Value; }
        public int renderQueue { get; set; } = 3000;
        public void SetInt(string property, int value) => ints[property] = value;
    }

    public class Coroutine
    {
        internal readonly Stack<System.Collections.IEnumerator> stack = new Stack<System.Collections.IEnumerator>();
        internal MonoBehaviour owner;
        internal float waitUntil;
        internal bool done;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, wasLive;

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }
}
