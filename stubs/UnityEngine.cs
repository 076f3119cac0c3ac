// Stand-in for the Unity engine (UnityEngine): values, objects, transforms, cloning, resources, rendering and the player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        // Unity's order: Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            float half = degrees * MathF.PI / 360f;
            Vector3 v = axis * MathF.Sin(half);
            return new Quaternion(v.x, v.y, v.z, MathF.Cos(half));
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 from = fromDirection.normalized, to = toDirection.normalized;
            float dot = Vector3.Dot(from, to);
            if (dot < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, from);
                return Axis(axis.magnitude > 1e-3f ? axis.normalized : Vector3.Cross(Vector3.up, from).normalized, 180f);
            }
            Vector3 c = Vector3.Cross(from, to);
            float n = MathF.Sqrt(c.x * c.x + c.y * c.y + c.z * c.z + (1f + dot) * (1f + dot));
            return new Quaternion(c.x / n, c.y / n, c.z / n, (1f + dot) / n);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public Vector3 eulerAngles
        {
            get
            {
                float m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y), m12 = 2f * (y * z - w * x);
                float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
                return new Vector3(Degrees(MathF.Asin(Math.Clamp(-m12, -1f, 1f))), Degrees(MathF.Atan2(m02, m22)), Degrees(MathF.Atan2(m10, m11)));
            }
        }

        private static float Degrees(float radians)
        {
            float degrees = radians * 180f / MathF.PI;
            return degrees < 0f ? degrees + 360f : degrees;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        /// <summary>
        /// This stub compares the four floats exactly, while Unity compares colours as a Vector4,
        /// where values that differ only slightly count as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 point) =>
            Math.Abs(point.x - center.x) <= extents.x && Math.Abs(point.y - center.y) <= extents.y && Math.Abs(point.z - center.z) <= extents.z;
    }

    public static class LayerMask
    {
        /// <summary>
        /// This stub knows only these two names and gives -1 for any other name, while Unity looks
        /// the name up in the project's layer settings, which also hold its other built-in layers.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName switch { "Default" => 0, "PhysGrabObject" => 16, _ => -1 };
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        internal bool destroyed;
        public string name { get; set; }

        public int GetInstanceID() => _id;

        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (IsNull(a) && IsNull(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, position, rotation);

        /// <summary>
        /// This stub only flags the root of a GameObject and does nothing for a component, while
        /// Unity also accepts a component and keeps the GameObject it belongs to.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject gameObject)
            {
                gameObject.root.kept = true;
            }
        }

        /// <summary>
        /// This stub destroys an object placed as an asset like any other object, while Unity
        /// refuses to destroy an asset unless allowDestroyingAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    DestroyImmediate(child.gameObject);
                }
                foreach (Component component in gameObject.components.Skip(1).ToArray())
                {
                    DestroyImmediate(component);
                }
                gameObject.transform.SetParent(null, false);
                gameObject.transform.destroyed = true;
                GameObject.All.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                // A Transform is removed here like any other component, while Unity refuses to
                // destroy a Transform and logs an error instead.
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour { awoken: true } behaviour)
                {
                    PlayerLoop.Call(behaviour, "OnDestroy");
                }
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// This stub searches only components, so asking for GameObject gives null, while Unity
        /// returns an active GameObject.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();

        // Clones as Unity does: a whole hierarchy, the serialized fields of its behaviours, and references into the clone.
        private static Object Clone(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            Dictionary<Object, Object> map = new();
            if (original is not GameObject source)
            {
                // For a component, this stub makes a lone copy of that component, which is in no
                // object's component list; Unity clones the component's whole GameObject and
                // returns the matching component of the clone.
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                copy.name = original.name + "(Clone)";
                CopyFields(original, copy, map, original.GetType(), typeof(Object));
                return copy;
            }
            GameObject clone = CloneTree(source, parent, map);
            clone.name = source.name + "(Clone)";
            if (position.HasValue)
            {
                clone.transform.position = position.Value;
                clone.transform.rotation = rotation.Value;
            }
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component component && component is not Transform)
                {
                    CopyFields(component, pair.Value, map, component.GetType(), typeof(Component));
                }
            }
            clone.Wake();
            return clone;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject clone = new(source.name, source.transform is RectTransform, source.activeSelf)
            {
                layer = source.layer,
                tag = source.tag
            };
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.SetParent(parent, false);
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            if (source.transform is RectTransform rect)
            {
                ((RectTransform)clone.transform).sizeDelta = rect.sizeDelta;
            }
            foreach (Component component in source.components.Skip(1))
            {
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                CloneTree(child.gameObject, clone.transform, map);
            }
            return clone;
        }

        // Built-in types keep their whole state; scripts keep their public and [SerializeField] fields.
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type type, Type stop)
        {
            for (Type t = type; t != stop && t != typeof(object); t = t.BaseType)
            {
                bool builtIn = t.Namespace == "UnityEngine" || t.Namespace == "TMPro";
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Public readonly fields of scripts are copied here too, while Unity's
                    // serializer skips readonly fields, so in Unity a clone keeps such a field's
                    // initial value.
                    if (!field.IsDefined(typeof(NonSerializedAttribute)) && (builtIn || field.IsPublic || field.IsDefined(typeof(SerializeField))))
                    {
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object reference:
                    return map.TryGetValue(reference, out Object clone) ? clone : reference;
                case Array array:
                    Array arrayCopy = (Array)array.Clone();
                    for (int index = 0; index < array.Length; index++)
                    {
                        arrayCopy.SetValue(CopyValue(array.GetValue(index), map), index);
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    IList listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object element in list)
                    {
                        listCopy.Add(CopyValue(element, map));
                    }
                    return listCopy;
            }
            Type type = value.GetType();
            if (type.IsClass && type != typeof(string) && type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map, type, typeof(object));
                return copy;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        private bool _active;
        internal bool kept;
        internal bool asset;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name) : this(name, false, true)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)), true)
        {
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            {
                AddComponent(type);
            }
        }

        internal GameObject(string name, bool rect, bool active)
        {
            this.name = name;
            _active = active;
            Attach(rect ? new RectTransform() : new Transform());
            All.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null ? !asset : transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new(!root.asset);

        internal GameObject root
        {
            get
            {
                Transform top = transform;
                while (top.parent is not null)
                {
                    top = top.parent;
                }
                return top.gameObject;
            }
        }

        /// <summary>
        /// This stub adds no MeshFilter, while Unity's primitives also carry a MeshFilter holding
        /// the shape's mesh.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube)
            {
                primitive.AddComponent<BoxCollider>();
            }
            else
            {
                primitive.AddComponent<CapsuleCollider>();
            }
            return primitive;
        }

        public void SetActive(bool value)
        {
            // This stub only runs Awake where it is still due, while Unity also sends OnEnable or
            // OnDisable to the behaviours whose active state changes.
            _active = value;
            Wake();
        }

        // Awake runs once for each behaviour when its object is first active in the hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray())
            {
                if (!behaviour.awoken)
                {
                    behaviour.awoken = true;
                    PlayerLoop.Call(behaviour, "Awake");
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Wake();
            }
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.OnAdded();
            Wake();
            return component;
        }

        public bool CompareTag(string tag) => this.tag == tag;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        public T GetComponentInParent<T>()
        {
            // This stub also searches inactive objects, while Unity's overload without
            // includeInactive returns only components on active GameObjects.
            for (Transform current = transform; current is not null; current = current.parent)
            {
                T component = current.gameObject.GetComponent<T>();
                if (component is not null)
                {
                    return component;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual void OnAdded()
        {
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent is null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((_parent is null ? point : _parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        /// <summary>
        /// This stub matches only direct children whose name equals the whole string, while Unity
        /// also takes a slash-separated path down to deeper children.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(child => child.gameObject.name == n);
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new();

        // The stand-in game places its assets here; a placed GameObject is an asset, not part of any level.
        public static void Place(string path, Object asset)
        {
            Assets[path] = asset;
            if (asset is GameObject gameObject)
            {
                gameObject.asset = true;
            }
        }

        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object asset) ? asset as T : null;

        /// <summary>
        /// This stub returns only assets placed under path followed by a slash, while Unity's
        /// LoadAll also returns the asset itself when path names a file.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object =>
            Assets.Where(pair => pair.Key.StartsWith(path + "/", StringComparison.Ordinal)).Select(pair => pair.Value).OfType<T>().ToArray();

        /// <summary>
        /// This stub returns only components, while Unity's FindObjectsOfTypeAll also returns
        /// GameObjects and other loaded objects such as materials.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => GameObject.All.SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        private static readonly Shader Standard = new() { name = "Standard" };
        internal readonly string[] properties = { "_Color", "_Metallic", "_Glossiness", "_GlossyReflections", "_EmissionColor" };
        /// <summary>
        /// This stub knows only the name Standard, with a short property list, while Unity finds
        /// any shader in the build by name and its Standard shader has many more properties.
        /// </summary>
        public static Shader Find(string name) => name == Standard.name ? Standard : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        private readonly HashSet<string> _keywords = new();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    // One frame of Unity's player loop a Tick: Start, FixedUpdate, Update and LateUpdate of every enabled behaviour of an active object.
    public static class PlayerLoop
    {
        public const float Step = 0.02f;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        public static void Run(float seconds)
        {
            for (float elapsed = Step / 2f; elapsed < seconds; elapsed += Step)
            {
                Tick();
            }
        }

        public static void Tick()
        {
            Time.deltaTime = Step;
            Time.unscaledTime += Step;
            Time.fixedTime = Time.unscaledTime;
            foreach (MonoBehaviour behaviour in Live().Where(behaviour => !behaviour.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Live())
                {
                    Call(behaviour, message);
                }
            }
        }

        private static MonoBehaviour[] Live() =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToArray();

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            if (behaviour.destroyed || (message != "Awake" && message != "OnDestroy" && !behaviour.gameObject.activeInHierarchy))
            {
                return;
            }
            Type type = behaviour.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                Methods[(type, message)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                // In this stub an exception from a message ends the whole run, while Unity logs it
                // and goes on with the other behaviours and later frames.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool _valid;
        internal Scene(bool valid) { _valid = valid; }
        public bool IsValid() => _valid;
    }
}

namespace UnityEngine.Events
{
    /// <summary>
    /// This stub is empty, while Unity's UnityEvent holds listeners and offers AddListener,
    /// RemoveListener and Invoke.
    /// </summary>
    [Serializable]
    public class UnityEvent
    {
    }
}
