/*
 * Stand-in for the Unity engine core (UnityEngine): objects with Unity's null semantics, game
 * objects, components and transforms, the script lifecycle (Awake, OnEnable, Start, Update,
 * LateUpdate, OnDisable, OnDestroy, coroutines, Destroy at frame end) driven by EngineLoop.Step,
 * Time, Input, Screen, Debug, PlayerPrefs, Resources and the small maths types the mod calls.
 * Only members that the mod, the example and the tests call are here; see README.md.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        /// <summary>
        /// The ID here is the runtime identity hash code, which two live objects can share, unlike
        /// Unity's instance IDs, which are unique among loaded objects.
        /// </summary>
        public int GetInstanceID() { return RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }

        public static void Destroy(Object target) { if (!(target is null)) EngineLoop.DestroyQueue.Add(target); }
        /// <summary>
        /// Does nothing in this stub, which has no scene loading, whereas Unity moves the root
        /// object into a scene that is kept when other scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, map);
            foreach (Object item in map.Values) Remap(item, map);
            foreach (Object item in map.Values) if (item is GameObject go) GameObject.All.Add(go);
            copy.transform.parentTransform = null;
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            // The copy keeps the source's name, unlike Unity, which appends "(Clone)".
            // MemberwiseClone also copies every field, including private ones that are not
            // serialized, whereas Unity copies only serialized data.
            var copy = (GameObject)source.MemberwiseClone();
            copy.components = new List<Component>();
            map[source] = copy;
            foreach (Component component in source.components)
            {
                var clone = (Component)component.MemberwiseClone();
                if (clone is MonoBehaviour mb) { mb.awoken = mb.live = mb.started = false; mb.routines = new List<IEnumerator>(); }
                map[component] = clone;
                copy.components.Add(clone);
            }
            foreach (Transform child in source.transform.children) CloneTree(child.gameObject, map);
            return copy;
        }

        // Points every field of a copy at the copies of in-hierarchy objects; lists are copied and
        // events start without listeners.
        static void Remap(Object item, Dictionary<Object, Object> map)
        {
            for (Type type = item.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(item);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(item, mapped);
                    else if (value is Events.UnityEventBase) field.SetValue(item, Activator.CreateInstance(value.GetType()));
                    else if (value is IList list && value.GetType().IsGenericType)
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object element in list) copy.Add(element is Object e && map.TryGetValue(e, out Object m) ? m : element);
                        field.SetValue(item, copy);
                    }
                }
        }
    }

    public struct Scene
    {
        internal bool valid;
        public bool isLoaded => valid;
        public bool IsValid() { return valid; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        bool active = true;
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            All.Add(this);
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene { valid = !destroyed };
        public GameObject gameObject => this;

        public void SetActive(bool value) { if (active == value) return; active = value; SyncTree(); }

        // Runs Awake, OnEnable and OnDisable wherever the active state of a script changed.
        internal void SyncTree()
        {
            foreach (Component component in components.ToArray()) (component as MonoBehaviour)?.Sync();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.SyncTree();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Sync();
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>(false).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return gameObject.GetComponentInParent<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled { get => on; set { on = value; (this as MonoBehaviour)?.Sync(); } }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Callbacks = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken, live, started;
        internal List<IEnumerator> routines = new List<IEnumerator>();

        internal void Sync()
        {
            bool want = !destroyed && isActiveAndEnabled;
            if (want && !awoken) { awoken = true; Call("Awake"); want = !destroyed && isActiveAndEnabled; }
            if (want == live) return;
            live = want;
            if (!want) routines.Clear();
            Call(want ? "OnEnable" : "OnDisable");
        }

        // Finds the callback on the script's own type or its bases and logs what it throws.
        internal void Call(string callback)
        {
            MethodInfo method;
            lock (Callbacks)
                if (!Callbacks.TryGetValue((GetType(), callback), out method))
                {
                    for (Type type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                        method = type.GetMethod(callback, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Callbacks[(GetType(), callback)] = method;
                }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        /// <summary>
        /// Every value the routine yields waits exactly one frame, unlike Unity, which honours
        /// waits such as WaitForSeconds and nested routines. It returns nothing, where Unity
        /// returns a Coroutine. It also starts on an inactive object without the error Unity logs.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) { if (Step(routine)) routines.Add(routine); }
        public void StopAllCoroutines() { routines.Clear(); }
        internal static bool Step(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception e) { Debug.LogError(e); return false; }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            gameObject.SyncTree();
        }
        /// <summary>
        /// Matches only the name of a direct child, unlike Unity, which also follows
        /// slash-separated paths through grandchildren.
        /// </summary>
        public Transform Find(string childName) { return children.FirstOrDefault(c => c.name == childName); }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        // Rotation is kept but not applied: the stand-in places everything axis-aligned.
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Vector3 forward => new Vector3(0, 0, 1);
        public Vector3 TransformPoint(Vector3 local) { return position + Vector3.Scale(lossyScale, local); }
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 d = world - position, s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }
    }

    // Advances the stand-in one frame: Start, Update, coroutines, animators, LateUpdate, then the
    // objects destroyed during the frame.
    public static class EngineLoop
    {
        internal static readonly List<Object> DestroyQueue = new List<Object>();

        public static void Step(float seconds)
        {
            Time.frameCount++;
            Time.deltaTime = seconds * Time.timeScale;
            Time.unscaledTime += seconds;
            Each(mb => { if (!mb.started) { mb.started = true; mb.Call("Start"); } });
            Each(mb => mb.Call("Update"));
            Each(mb => { foreach (IEnumerator routine in mb.routines.ToArray()) if (mb.live && !MonoBehaviour.Step(routine)) mb.routines.Remove(routine); });
            foreach (GameObject go in GameObject.All.ToArray())
                foreach (Animator animator in go.components.OfType<Animator>().ToArray())
                    if (animator.isActiveAndEnabled) animator.Update(Time.deltaTime);
            Each(mb => mb.Call("LateUpdate"));
            while (DestroyQueue.Count > 0)
            {
                Object target = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                DestroyNow(target);
            }
            Input.EndFrame();
        }

        static void Each(Action<MonoBehaviour> callback)
        {
            foreach (GameObject go in GameObject.All.ToArray())
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
                    if (mb.live && !mb.destroyed) callback(mb);
        }

        static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component component in go.components.ToArray()) DestroyNow(component);
                go.transform.parentTransform?.children.Remove(go.transform);
                GameObject.All.Remove(go);
            }
            else if (target is Component component)
            {
                if (component is MonoBehaviour mb)
                {
                    if (mb.live) { mb.live = false; mb.Call("OnDisable"); }
                    if (mb.awoken) mb.Call("OnDestroy");
                    mb.routines.Clear();
                }
                if (!(component is Transform)) component.gameObject.components.Remove(component);
            }
            target.destroyed = true;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale = 1f;
    }

    public enum KeyCode { None = 0, Escape = 27 }

    // The Simulate methods are the stand-in's way to press: the press is seen during the next frame.
    public static class Input
    {
        static bool mouseDown;
        static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; private set; }
        public static bool GetMouseButtonDown(int button) { return button == 0 && mouseDown; }
        public static bool GetKeyDown(KeyCode key) { return Keys.Contains(key); }
        public static void SimulateClick(Vector2 position) { mousePosition = position; mouseDown = true; }
        public static void SimulateKey(KeyCode key) { Keys.Add(key); }
        internal static void EndFrame() { mouseDown = false; Keys.Clear(); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720 in this stub, unlike Unity, which reports the current window or
        /// display size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard output instead of the Unity log, with a text prefix in place of a log
        /// type.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory for the process, and Save does nothing, unlike Unity, which
        /// persists them between runs. Only integers are kept.
        /// </summary>
        static readonly Dictionary<string, int> Values = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue) { return Values.TryGetValue(key, out int v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { Values[key] = value; }
        public static void Save() { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Finds only components on game objects that are alive in this stub. It therefore
            // never returns GameObjects or assets, unlike Unity, which returns every loaded object
            // of the type.
            return GameObject.All.SelectMany(go => go.components).OfType<T>().ToArray();
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0, 1); }
        public static float Repeat(float t, float length) { return Clamp(t - (float)Math.Floor(t / length) * length, 0, length); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator /(Vector2 a, Vector2 b) { return new Vector2(a.x / b.x, a.y / b.y); }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }
        public override string ToString() { return $"({x:0.##}, {y:0.##})"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        /// <summary>
        /// Trims trailing zeros, so one reads "(1, 0, 0)", unlike Unity, which prints fixed
        /// decimals such as "(1.00, 0.00, 0.00)".
        /// </summary>
        public override string ToString() { return $"({x:0.##}, {y:0.##}, {z:0.##})"; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Euler(float x, float y, float z)
        {
            Vector3 radians = new Vector3(x, y, z) * Mathf.Deg2Rad;
            return Internal_FromEulerRad(ref radians);
        }

        // The managed wrapper around the engine's native binding.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Quaternion Internal_FromEulerRad(ref Vector3 euler) { return EngineBindings.FromEulerRad(euler); }
    }

    // Stands in for the engine's native code: Z, then X, then Y rotation.
    internal static class EngineBindings
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Quaternion FromEulerRad(Vector3 euler)
        {
            var q = System.Numerics.Quaternion.CreateFromYawPitchRoll(euler.y, euler.x, euler.z);
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) { return p.x >= x && p.x < x + width && p.y >= y && p.y < y + height; }
    }

    public struct Bounds
    {
        public Vector3 min, max;
        public Bounds(Vector3 center, Vector3 size) { min = center - size * .5f; max = center + size * .5f; }
        public Vector3 center => (min + max) * .5f;
        public Vector3 size => max - min;
        public void Encapsulate(Bounds b)
        {
            min = new Vector3(Math.Min(min.x, b.min.x), Math.Min(min.y, b.min.y), Math.Min(min.z, b.min.z));
            max = new Vector3(Math.Max(max.x, b.max.x), Math.Max(max.y, b.max.y), Math.Max(max.z, b.max.z));
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
        public Vector3 GetPoint(float distance) { return origin + direction * distance; }
    }

    public struct Plane
    {
        Vector3 normal; float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal; distance = -Vector3.Dot(inNormal, inPoint); }
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, normal), towards = -Vector3.Dot(ray.origin, normal) - distance;
            enter = Mathf.Approximately(along, 0) ? 0 : towards / along;
            return enter > 0;
        }
    }
}
