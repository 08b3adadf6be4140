// Stand-in for UnityEngine's object model, scenes and frame loop (Unity itself can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Cube = 3 }

    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => this is Component c && c.go is not null ? c.go.objectName : objectName;
            set { if (this is Component c && c.go is not null) c.go.objectName = value; else objectName = value; }
        }

        public override string ToString() => name;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);

        /// <summary>
        /// Destruction happens at once: OnDisable and OnDestroy run inside the call and the object
        /// tests as null right after it, whereas Unity defers Destroy to the end of the frame.
        /// Passing a Transform destroys its whole GameObject, where Unity logs an error and keeps
        /// it. Other objects, such as a ScriptableObject, are only flagged and get no OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g) g.DestroyTree();
            else if (obj is Transform t) t.gameObject.DestroyTree();
            else if (obj is Component c) c.go.RemoveComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>
        /// Any object in a hierarchy marks its root as kept. Unity warns that DontDestroyOnLoad
        /// works only for root objects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.gameObject;
            if (g) g.transform.root.gameObject.keepOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            EngineLoop.Call(so, "Awake");
            EngineLoop.Call(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        internal bool keepOnLoad;
        internal bool active = true;
        public int layer { get; set; }
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
        {
            foreach (var type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            transform.go = this;
            this.components.Add(transform);
            live.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Tree().Where(g => g.activeInHierarchy).ToList();
            active = value;
            if (value) foreach (var g in Tree().Where(g => g.activeInHierarchy)) g.Wake();
            else foreach (var g in before.Where(g => !g.activeInHierarchy)) foreach (var b in g.components.OfType<Behaviour>().ToList()) if (b.awake && b.enabled) EngineLoop.Call(b, "OnDisable");
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.Tree()) yield return g;
        }

        internal void Wake()
        {
            foreach (var b in components.OfType<Behaviour>().ToList())
            {
                if (!b.awake) { b.awake = true; EngineLoop.Call(b, "Awake"); }
                if (b.enabled && !b.destroyed) EngineLoop.Call(b, "OnEnable");
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy && c is Behaviour b)
            {
                b.awake = true;
                EngineLoop.Call(b, "Awake");
                if (b.enabled && !b.destroyed && activeInHierarchy) EngineLoop.Call(b, "OnEnable");
            }
            return c;
        }

        internal Component Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.awake)
            {
                if (b.enabled && activeInHierarchy) EngineLoop.Call(b, "OnDisable");
                EngineLoop.Call(b, "OnDestroy");
            }
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyTree()
        {
            var tree = Tree().ToList();
            foreach (var g in tree)
                foreach (var b in g.components.OfType<Behaviour>().Where(b => b.awake).ToList())
                    if (b.enabled && g.activeInHierarchy) EngineLoop.Call(b, "OnDisable");
            foreach (var g in tree)
            {
                foreach (var b in g.components.OfType<Behaviour>().Where(b => b.awake).ToList()) EngineLoop.Call(b, "OnDestroy");
                foreach (var c in g.components) c.destroyed = true;
            }
            transform.Detach();
            foreach (var g in tree) { g.destroyed = true; live.Remove(g); }
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube;
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool awake;
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awake && go is not null && go.activeInHierarchy) EngineLoop.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> routines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Advance();
            return c;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform is null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = Quaternion.Inverse(rotation) * (point - position);
            var s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : p.x / s.x, s.y == 0 ? 0 : p.y / s.y, s.z == 0 ? 0 : p.z / s.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            var worldRotation = rotation;
            bool wasActive = go.activeInHierarchy;
            Detach();
            parentTransform = newParent;
            if (newParent is not null) { newParent.children.Add(this); go.keepOnLoad = false; }
            if (worldPositionStays) { position = world; rotation = worldRotation; }
            if (!wasActive && go.activeInHierarchy) foreach (var g in go.Tree().Where(g => g.activeInHierarchy)) g.Wake();
        }

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parentTransform is null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Max(0, Math.Min(index, parentTransform.children.Count)), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), anchoredPosition, sizeDelta = new(100f, 100f), pivot = new(.5f, .5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera and the rect's rotation, scale and size are ignored, and the result is always
        /// true. Unity projects the point through the camera onto the rect's plane and returns
        /// false when it misses.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // A root overlay canvas spans the screen with its pivot at the centre.
            var canvas = rect.GetComponent<Canvas>();
            Vector2 origin = canvas && rect.parent is null ? new Vector2(Screen.width / 2f, Screen.height / 2f) : (Vector2)rect.position;
            localPoint = screenPoint - origin;
            return true;
        }
    }

    // Each step runs the routine to its next yield; the game's routines yield null, a frame.
    public sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        /// <summary>
        /// Whatever the routine yields waits exactly one Step, whereas Unity honours wait
        /// instructions and nested coroutines.
        /// </summary>
        internal void Advance()
        {
            if (!done) done = !owner || !owner.gameObject.activeInHierarchy || !routine.MoveNext();
        }
    }

    public static class Time
    {
        /// <summary>
        /// deltaTime is fixed at 0.02 s, and time and unscaledTime both read the counter that Step
        /// advances. There is no time scale and no real clock, unlike Unity.
        /// </summary>
        public static float deltaTime => EngineLoop.FrameTime;
        public static float time => (float)timeAsDouble;
        public static float unscaledTime => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
    }

    // Stand-in-only: Unity's player loop, stepped by the launcher.
    public static class EngineLoop
    {
        public const float FrameTime = 0.02f;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal static object Call(object target, string method)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t is not null && info is null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = info;
            }
            if (info is null) return null;
            try { return info.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        static List<MonoBehaviour> Running() => GameObject.live.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        static void Each(string method)
        {
            foreach (var b in Running())
                if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Call(b, method);
        }

        /// <summary>
        /// A frame here is the pending scene load, then Start, Update, coroutine steps and
        /// LateUpdate. Unity's player loop also runs FixedUpdate, physics and rendering, which this
        /// stub never does.
        /// </summary>
        public static void Step()
        {
            SceneManager.LoadPending();
            Time.timeAsDouble += FrameTime;
            foreach (var b in Running())
            {
                if (b.started || !b.enabled || b.destroyed || !b.gameObject.activeInHierarchy) continue;
                b.started = true;
                if (Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            Each("Update");
            foreach (var b in Running())
            {
                foreach (var c in b.routines.ToList()) c.Advance();
                b.routines.RemoveAll(c => c.done);
            }
            Each("LateUpdate");
        }

        public static void Run(float seconds)
        {
            for (int i = 0; i < Math.Ceiling(seconds / FrameTime - 1e-4); i++) Step();
        }
    }

    static class Cloner
    {
        static readonly HashSet<Type> engineTypes = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };

        internal static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject g) return CloneTree(g, parent);
            if (original is Component c)
            {
                var copy = CloneTree(c.gameObject, parent);
                return copy.components[c.gameObject.components.IndexOf(c)];
            }
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, clone, new Dictionary<Object, Object>());
            clone.name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            return clone;
        }

        static GameObject CloneTree(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject Copy(GameObject from, Transform under)
            {
                var to = new GameObject(from.name, from.transform is RectTransform);
                to.layer = from.layer;
                to.active = from.activeSelf;
                map[from] = to;
                map[from.transform] = to.transform;
                pairs.Add((from.transform, to.transform));
                foreach (var c in from.components.Skip(1).Where(c => !c.destroyed))
                {
                    var copy = to.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                    map[c] = copy;
                    pairs.Add((c, copy));
                }
                if (under is not null) { to.transform.parentTransform = under; under.children.Add(to.transform); }
                foreach (var child in from.transform.children.ToList()) Copy(child.gameObject, to.transform);
                return to;
            }
            var root = Copy(source, null);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs)
            {
                if (from is Transform ft)
                {
                    var tt = (Transform)to;
                    tt.localPosition = ft.localPosition; tt.localRotation = ft.localRotation; tt.localScale = ft.localScale;
                }
                CopyFields(from, to, map);
            }
            if (parent is not null) { root.transform.parentTransform = parent; parent.children.Add(root.transform); }
            foreach (var g in root.Tree().Where(g => g.activeInHierarchy).ToList()) g.Wake();
            return root;
        }

        /// <summary>
        /// Every instance field is copied, private ones too, unless it is marked NonSerialized,
        /// whereas Unity's Instantiate copies only serialized fields. A field holding a plain class
        /// object or a dictionary ends up shared by the original and the clone, where Unity
        /// deep-copies serializable class objects.
        /// </summary>
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type is not null && !engineTypes.Contains(type); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsNotSerialized))
                    field.SetValue(to, Remap(field.GetValue(from), map));
            if (from is Behaviour fb) ((Behaviour)to).enabled = fb.enabled;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Remap(item, map));
                    return newList;
                default: return value;
            }
        }
    }

    public static class Debug
    {
        static void Write(string level, object message) => Console.WriteLine($"[{level,-7}:Unity Log] {message}");
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);
    }

    public static class Application
    {
        /// <summary>
        /// This is a fixed value, whereas Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0.4";
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080, whereas Unity reports the current display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new();
        // Stand-in-only: the game's Resources folder.
        public static void Add(string path, Object asset) => assets[path] = asset;
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var asset) ? asset as T : null;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToList()) call(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active;
        static string pending;
        static int handles;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        // As in Unity, the load completes at the start of the next frame.
        public static void LoadScene(string sceneName) => pending = sceneName;

        /// <summary>
        /// Any scene name loads here. Roots that are not kept are destroyed, and an empty scene
        /// with the next handle becomes active. Its only objects are those built by sceneLoaded
        /// listeners. Unity logs an error for a scene that is not in the build.
        /// </summary>
        internal static void LoadPending()
        {
            if (pending is null) return;
            var name = pending;
            pending = null;
            foreach (var root in GameObject.live.Where(g => g.transform.parent is null && !g.keepOnLoad).ToList())
                if (!root.destroyed) Object.Destroy(root);
            active = new Scene { name = name, handle = ++handles };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
