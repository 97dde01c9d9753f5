// Stand-in for the Unity engine (UnityEngine): the player loop. Unity runs it inside the game's
// process; here the example and the tests call Engine.Step to run one frame: Start, Update,
// coroutines, LateUpdate, then the Destroy calls of that frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static bool cloning;

        public static string ActiveScene { get; private set; } = "splash";

        /// <summary>Runs one frame of dt seconds of real time (scaled by Time.timeScale for game time).</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            // The step is taken in full, unlike Unity, which caps Time.deltaTime at
            // Time.maximumDeltaTime (a third of a second by default) after a long frame.
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (MonoBehaviour mb in Live()) if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; Send(mb, "Start"); }
            foreach (MonoBehaviour mb in Live()) if (mb.started && mb.isActiveAndEnabled) Send(mb, "Update");
            RunCoroutines();
            foreach (MonoBehaviour mb in Live()) if (mb.started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            foreach (var (obj, at) in pendingDestroy.ToArray())
                if (at <= Time.time) { pendingDestroy.Remove((obj, at)); DestroyNow(obj); }
        }

        public static void Run(int frames, float dt = 1f / 60f) { for (int i = 0; i < frames; i++) Step(dt); }

        /// <summary>Unloads the scene: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene(string name)
        {
            // The old scene is torn down at once and the new name is active on return, whereas
            // Unity's SceneManager.LoadScene completes the load in the next frame.
            foreach (GameObject go in objects.ToArray()) if (go && !go.transform.parent && !go.dontDestroyOnLoad) DestroyNow(go);
            string old = ActiveScene;
            ActiveScene = name;
            SceneManagement.SceneManager.Changed(old, name);
        }

        internal static IEnumerable<T> AllObjects<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (!go || !(includeInactive || go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.components.ToArray())
                    if (c is T t && (includeInactive || c is not Behaviour b || b.enabled)) yield return t;
            }
        }

        private static List<MonoBehaviour> Live() => objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            m?.Invoke(c, null);
        }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb) Refresh(mb.gameObject);
        }

        // Sends Awake, OnEnable and OnDisable to the behaviours whose live state changed under go.
        internal static void Refresh(GameObject go)
        {
            if (!go || cloning) return;
            foreach (GameObject g in go.Walk(true).ToList())
                foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>().ToList())
                {
                    if (!mb.awoken && g.activeInHierarchy) { mb.awoken = true; Send(mb, "Awake"); }
                    bool live = mb && mb.isActiveAndEnabled;
                    if (live == mb.wasLive) continue;
                    mb.wasLive = live;
                    // Coroutines stop here whenever the behaviour stops being live, including when
                    // only its enabled flag is cleared; Unity stops them when the game object is
                    // deactivated but keeps them running after enabled is set to false.
                    if (!live) StopCoroutines(mb);
                    Send(mb, live ? "OnEnable" : "OnDisable");
                }
        }

        internal static void QueueDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        /// <summary>
        /// A Transform passed here destroys its whole game object, whereas Unity refuses to destroy
        /// a Transform component and logs an error instead.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (GameObject g in go.Walk(true).Reverse().ToList())
                {
                    foreach (Component c in g.components.ToList()) DestroyComponent(c);
                    g.destroyed = true;
                    objects.Remove(g);
                }
                if (go.transform.parent) go.transform.parent.children.Remove(go.transform);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.wasLive) { mb.wasLive = false; Send(mb, "OnDisable"); }
                StopCoroutines(mb);
                if (mb.awoken) Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines) if (co.owner == (object)owner) co.done = true;
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && co.waitUntil <= Time.time) Advance(co);
            coroutines.RemoveAll(c => c.done);
        }

        // Runs the coroutine to its next yield; a yielded IEnumerator (or Coroutine) runs nested first.
        private static void Advance(Coroutine co)
        {
            co.waitUntil = 0f;
            while (co.stack.Count > 0)
            {
                if (!co.owner || co.done) { co.done = true; return; }
                IEnumerator top = co.stack.Peek();
                if (!top.MoveNext()) { co.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case WaitForSeconds w: co.waitUntil = Time.time + w.seconds; return;
                    default: return;
                }
            }
            co.done = true;
        }

        // Copies a game object's hierarchy with its components; references inside the copied
        // hierarchy are pointed at the copies.
        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>();
            cloning = true;
            GameObject copy;
            try { copy = CopyTree(source, map); }
            finally { cloning = false; }
            foreach (var pair in map)
                if (pair.Key is Component && !(pair.Key is Transform)) Remap(pair.Value, map);
            copy.name = source.name + "(Clone)";
            foreach (GameObject g in copy.Walk(true).ToList()) Refresh(g);
            return original is GameObject ? copy : (Object)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = source.transform is RectTransform ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            if (source.transform is RectTransform s && copy.transform is RectTransform r) { r.anchorMin = s.anchorMin; r.anchorMax = s.anchorMax; r.pivot = s.pivot; r.sizeDelta = s.sizeDelta; }
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.SetActiveSilently(source.activeSelf);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                // Every instance field is copied, private and non-serialized ones included, and no
                // constructor or field initializer runs; Unity's Instantiate copies only
                // serialized fields, so other fields of the copy start from their initializers.
                var cc = (Component)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(c.GetType());
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(cc, f.GetValue(c));
                cc.gameObject = copy;
                if (cc is MonoBehaviour mb) { mb.awoken = mb.started = mb.wasLive = false; }
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject cg = CopyTree(child.gameObject, map);
                cg.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void Remap(object copy, Dictionary<object, object> map)
        {
            for (Type t = copy.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(copy) is Object o && map.TryGetValue(o, out object mapped)) f.SetValue(copy, mapped);
        }
    }
}
