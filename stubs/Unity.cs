// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): objects, components, their
// lifecycle and frames, transforms and math, textures, meshes, materials, particles and audio.
// Only what the plug-in, the example and the tests call; nothing is drawn or played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum AudioRolloffMode { Logarithmic, Linear }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object
        {
            // Any object, a GameObject included, gets a shallow memberwise copy: a copied
            // GameObject shares the original's component list and transform, and a copied
            // component keeps the same gameObject, unlike Unity, which clones the whole GameObject
            // tree.
            var copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            if (copy is Texture2D texture) texture.pixels = (Color32[])texture.pixels.Clone();
            return (T)copy;
        }
        public static GameObject Instantiate(GameObject original, Transform parent) => Engine.Clone(original, parent);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
            => Engine.Clone(original, null, position, rotation);
        public static void Destroy(Object obj, float t = 0f) { if (obj) Engine.pending.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// A component passed here is ignored, unlike Unity, which keeps that component's
        /// GameObject across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { if (obj is GameObject go) go.transform.root.gameObject.keepOnLoad = true; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Neither Awake nor OnEnable runs on the new instance, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        internal bool active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.objects.Add(this);
        }
        internal void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Deactivating sends nothing, and reactivating runs only a first Awake; OnEnable and
        /// OnDisable are never called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { active = value; if (value) Engine.Wake(this); }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (c is ParticleSystem) Attach(new ParticleSystemRenderer());
            if (activeInHierarchy) Engine.Wake(this);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, unlike Unity's GetComponentInParent without
            // arguments, which skips them.
            for (Transform t = transform; t is not null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: toggling it calls no OnEnable or OnDisable, unlike Unity; a disabled
        /// behaviour only stops getting Update and OnGUI.
        /// </summary>
        public bool enabled = true;
        [NonSerialized] internal bool awake;
    }

    /// <summary>
    /// Only Awake, Update, OnGUI and OnDestroy are ever sent; Start, OnEnable, OnDisable,
    /// LateUpdate and FixedUpdate never run, unlike Unity.
    /// </summary>
    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition = Vector3.zero, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform root => parentTransform is null ? this : parentTransform.root;
        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var inverse = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z))
                    * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one) * Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one);
                return parentTransform is null ? inverse : inverse * parentTransform.worldToLocalMatrix;
            }
        }
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t is not null; t = t.parentTransform) if (t == other) return true;
            return false;
        }
        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { position = newPosition; rotation = newRotation; }
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            Reparent(newParent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            if (gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }
        internal void Reparent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }
    }

    /// <summary>The host's side of the engine: frames, destruction and level loads.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object Target, float At)> pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame: time advances, Update, due destroys, then the GUI pass.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Send("Update");
            foreach (var due in pending.Where(p => p.At <= Time.time).ToArray())
            {
                pending.Remove(due);
                DestroyNow(due.Target);
            }
            GUI.shown.Clear();
            Send("OnGUI");
        }

        /// <summary>Loads a new level: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadLevel()
        {
            foreach (var go in objects.Where(o => o.transform.parent is null && !o.keepOnLoad).ToArray()) DestroyNow(go);
            pending.RemoveAll(p => !p.Target);
        }

        /// <summary>The components of a type on objects active in the hierarchy, as FindObjectsOfType gives them.</summary>
        public static IEnumerable<T> FindAll<T>() => objects.Where(o => o.activeInHierarchy).ToArray().SelectMany(o => o.components.OfType<T>());

        static void Send(string message)
        {
            foreach (var go in objects.ToArray())
                foreach (var b in go.components.OfType<MonoBehaviour>().ToArray())
                    if (b && b.awake && b.enabled && go.activeInHierarchy) Call(b, message);
        }

        internal static void Call(object target, string message)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (Type t = key.Item1; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>Runs Awake once on each behaviour of an object that is active in the hierarchy.</summary>
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var b in go.components.OfType<MonoBehaviour>().ToArray())
                if (!b.awake && b) { b.awake = true; Call(b, "Awake"); }
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                go.destroyed = true;
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.Where(c => c is not Transform).ToArray()) DestroyNow(c);
                go.transform.destroyed = true;
                go.transform.Reparent(null);
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b && b.awake) Call(b, "OnDestroy");
            }
            obj.destroyed = true;
        }

        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(original, map);
            root.name = original.name + "(Clone)";
            root.transform.Reparent(parent);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            foreach (var pair in map)
                if (pair.Key is Component source && source is not Transform)
                    for (Type t = source.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                        foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!field.IsDefined(typeof(NonSerializedAttribute)) && (field.IsPublic || field.IsDefined(typeof(SerializeField)) || t.Assembly == typeof(Engine).Assembly))
                                field.SetValue(pair.Value, Remap(field.GetValue(source), map));
            Wake(root);
            return root;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, tag = original.tag, hideFlags = original.hideFlags };
            copy.active = original.activeSelf;
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var c in original.components.Where(c => c is not Transform))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.name = c.name;
                copy.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in original.transform.children)
                CloneTree(child.gameObject, map).transform.Reparent(copy.transform);
            return copy;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            // Only generic lists of Objects are remapped into the clone; arrays and lists of plain
            // values are shared with the original by reference, unlike Unity's Instantiate, which
            // gives the copy its own and remaps references inside the cloned tree.
            if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Application { public static bool isPlaying => true; }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        internal static readonly List<string> shown = new List<string>();
        /// <summary>The texts that the last GUI pass drew: what the screen shows.</summary>
        public static IReadOnlyList<string> Shown => shown;
        public static void Box(Rect position, string text) => shown.Add(text);
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 0, so every run gives the same sequence unless InitState is called, unlike
        /// Unity, which picks a seed at start-up.
        /// </summary>
        static System.Random generator = new System.Random(0);
        public static void InitState(int seed) => generator = new System.Random(seed);
        public static float value => (float)generator.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Round(float f) => (float)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float this[int axis]
        {
            get => axis == 0 ? x : axis == 1 ? y : z;
            set { if (axis == 0) x = value; else if (axis == 1) y = value; else z = value; }
        }
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        /// <summary>The rotation whose forward is the given direction and whose up leans to upwards.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 1e-6f) r = Vector3.right;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float k = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / k, (f.y + u.z) / k, k / 4f, (r.y - u.x) / k);
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    }

    public struct Matrix4x4
    {
        readonly float[] m;
        Matrix4x4(float[] values) { m = values; }
        /// <summary>
        /// A default Matrix4x4, with no array, reads as the identity here, unlike Unity, where a
        /// default matrix is all zeros.
        /// </summary>
        float this[int row, int column] => m == null ? (row == column ? 1f : 0f) : m[row * 4 + column];
        public static Matrix4x4 identity => new Matrix4x4(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            Vector3 x = q * Vector3.right * s.x, y = q * Vector3.up * s.y, z = q * Vector3.forward * s.z;
            return new Matrix4x4(new float[] { x.x, y.x, z.x, t.x, x.y, y.y, z.y, t.y, x.z, y.z, z.z, t.z, 0, 0, 0, 1 });
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var values = new float[16];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    for (int k = 0; k < 4; k++) values[row * 4 + column] += a[row, k] * b[k, column];
            return new Matrix4x4(values);
        }
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            this[0, 0] * v.x + this[0, 1] * v.y + this[0, 2] * v.z,
            this[1, 0] * v.x + this[1, 1] * v.y + this[1, 2] * v.z,
            this[2, 0] * v.x + this[2, 1] * v.y + this[2, 2] * v.z);
        public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(this[0, 3], this[1, 3], this[2, 3]);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color white => new Color(1, 1, 1, 1);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>A curve through its keys, linear between them and flat outside.</summary>
    public class AnimationCurve
    {
        readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }
        /// <summary>
        /// Unity interpolates between keys along their tangents; this stub draws straight lines, so
        /// values between keys differ.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
            return keys[keys.Length - 1].value;
        }
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        public void SetPixelData(byte[] data, int mipLevel)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect, pivot and pixels-per-unit arguments are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public void RecalculateBounds() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Only these five names are found; Find gives null for every other shader, unlike Unity,
        /// which finds any shader in the build.
        /// </summary>
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionMap", "_EmissionColor" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Particles/Standard Unlit"] = new[] { "_Color", "_MainTex" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
        };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal string[] properties;
        public static Shader Find(string name)
        {
            if (!known.TryGetValue(name, out var properties)) return null;
            if (!loaded.TryGetValue(name, out var shader)) loaded[name] = shader = new Shader { name = name, properties = properties };
            return shader;
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => values["_MainTex"] = value; }
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetColor(string property, Color color) => values[property] = color;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public Rendering.LightProbeUsage lightProbeUsage;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public sealed class ParticleSystem : Component
    {
        public bool loop = true, emissionEnabled = true, shapeEnabled = true, isPlaying;
        public float duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        public Color startColor = Color.white;
        public ParticleSystemSimulationSpace simulationSpace;
        public int particleCount;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public void Play() => isPlaying = true;
        /// <summary>
        /// withChildren is ignored, so child systems keep playing, unlike Unity.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            isPlaying = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        /// <summary>
        /// Only a count grows; particles never expire by lifetime, so particleCount drops only on
        /// StopEmittingAndClear, unlike Unity.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => particleCount += count;

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public Color32 startColor;
            public float startSize, startLifetime;
        }
        public readonly struct MainModule
        {
            readonly ParticleSystem system;
            public MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public float duration { get => system.duration; set => system.duration = value; }
            public float startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public float startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
            public float startSize { get => system.startSize; set => system.startSize = value; }
            public Color startColor { get => system.startColor; set => system.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
        }
        public readonly struct EmissionModule
        {
            readonly ParticleSystem system;
            public EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }
        public readonly struct ShapeModule
        {
            readonly ParticleSystem system;
            public ShapeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.shapeEnabled; set => system.shapeEnabled = value; }
        }
    }

    public sealed class AudioClip : Object
    {
        float[] samples;
        int frequency;
        /// <summary>
        /// The sample count includes every channel, so a stereo clip is twice as long here as in
        /// Unity, whose length divides the samples per channel by the frequency.
        /// </summary>
        public float length => samples.Length / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], frequency = frequency };
        public bool SetData(float[] data, int offsetSamples) { data.CopyTo(samples, offsetSamples); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float spatialBlend, volume = 1f, minDistance = 1f, maxDistance = 500f, pitch = 1f;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying;
        /// <summary>
        /// isPlaying stays true until it is set by hand, while in Unity it turns false when the
        /// clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
    }
}
