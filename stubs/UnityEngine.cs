// Stand-in for the Unity engine (UnityEngine): a plain object, component and transform model, the
// frame loop's messages, renderer bounds and the vector maths that the mod calls. Not Unity itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int _nextInstanceId;
        private int _instanceId = ++_nextInstanceId;
        internal bool m_destroyed;
        private string _name = string.Empty;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _instanceId;

        internal void RenewIdentity()
        {
            _instanceId = ++_nextInstanceId;
            m_destroyed = false;
        }

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = (object)left == null || left.m_destroyed;
            bool rightNull = (object)right == null || right.m_destroyed;
            if (leftNull || rightNull) return leftNull && rightNull;
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public static implicit operator bool(Object value) => value != null;

        /// <summary>
        /// Gives the bare name, unlike Unity, whose ToString appends the type in parentheses, as in
        /// "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;

        public static GameObject Instantiate(GameObject original) => Scene.Clone(original, null, null, null);

        public static GameObject Instantiate(GameObject original, Transform parent) => Scene.Clone(original, parent, null, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Scene.Clone(original, null, position, rotation);

        /// <summary>
        /// Destruction is immediate in this stub: OnDestroy runs and the object compares equal to
        /// null at once, with no OnDisable first, unlike Unity, which sends OnDisable and defers
        /// the destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            if (target is GameObject gameObject) Scene.DestroyObject(gameObject);
            else if (target is Component component) Scene.DestroyComponent(component);
            else target.m_destroyed = true;
        }

        /// <summary>Only components on active scene objects are found; prefabs kept inactive and assets are not.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in Scene.Objects.ToArray())
            {
                if (!gameObject.activeInHierarchy || gameObject.m_isAsset) continue;
                if (gameObject is T self) found.Add(self);
                found.AddRange(gameObject.Components.OfType<T>());
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, unlike Unity, which also sends Awake and OnEnable to a newly
        /// created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Font : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool m_isAsset;
        internal bool m_activeSelf = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            AttachComponent(new Transform(), false);
            Scene.Objects.Add(this);
        }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            Scene.Objects.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating sends no OnDisable, and reactivating sends no OnEnable to behaviours
        /// already awoken, since Awaken skips them, whereas Unity sends both.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            if (!wasActive && activeInHierarchy) Scene.Activate(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            AttachComponent(component, true);
            return component;
        }

        internal void AttachComponent(Component component, bool awaken)
        {
            component.m_gameObject = this;
            Components.Add(component);
            if (awaken && activeInHierarchy) Scene.Awaken(component);
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null) m_gameObject.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.Components.OfType<T>());
            foreach (Transform child in node.Children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field, so switching it sends no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Quaternion rotation => _parent == null ? localRotation : _parent.rotation * localRotation;
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set
            {
                if (_parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 local = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
                Vector3 scale = _parent.lossyScale;
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            // Only the world position is kept; Unity also keeps the world rotation and scale by
            // adjusting the local ones.
            if (worldPositionStays) position = world;
            if (!wasActive && gameObject.activeInHierarchy) Scene.Activate(gameObject);
        }

        internal void SetParentRaw(Transform newParent) => _parent = newParent;

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current != null; current = current._parent)
            {
                if (current == ancestor) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches only a direct child's exact name, unlike Unity's Find, which also takes a
        /// slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(child => child.name == childName);
    }

    /// <summary>A drawn mesh: its local bounds, placed in the world by its transform.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);

        /// <summary>
        /// Rotation is ignored: the box is moved by the transform and sized by lossyScale alone,
        /// whereas Unity's world bounds enclose the rotated mesh and grow as it turns.
        /// </summary>
        public Bounds bounds => new Bounds(transform.TransformPoint(localBounds.center), Vector3.Scale(transform.lossyScale, localBounds.size));
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    /// <summary>Stand-in only: the engine's frame loop, which the host (the example or a test) drives.</summary>
    public static class EngineLoop
    {
        /// <summary>Work the engine does at the start of each frame, such as delivering network messages.</summary>
        public static event Action BeforeFrame;

        public static void RunFrame()
        {
            BeforeFrame?.Invoke();
            MonoBehaviour[] behaviours = Scene.ActiveBehaviours();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.m_started || !behaviour.isActiveAndEnabled || behaviour.m_destroyed) continue;
                behaviour.m_started = true;
                Scene.Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in behaviours) if (behaviour.isActiveAndEnabled) Scene.Send(behaviour, "Update");
            foreach (MonoBehaviour behaviour in behaviours) if (behaviour.isActiveAndEnabled) Scene.Send(behaviour, "LateUpdate");
        }
    }

    internal static class Scene
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MonoBehaviour[] ActiveBehaviours() =>
            Objects.Where(gameObject => gameObject.activeInHierarchy && !gameObject.m_isAsset)
                .SelectMany(gameObject => gameObject.Components.OfType<MonoBehaviour>()).ToArray();

        internal static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; current != null && method == null; current = current.BaseType)
                {
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException error)
            {
                Console.Error.WriteLine(type.Name + "." + message + " threw: " + error.InnerException);
            }
        }

        internal static void Awaken(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.m_awoken) return;
            behaviour.m_awoken = true;
            Send(behaviour, "Awake");
            if (behaviour.enabled) Send(behaviour, "OnEnable");
        }

        internal static void Activate(GameObject root)
        {
            foreach (Component component in root.GetComponentsInChildren<Component>()) Awaken(component);
        }

        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<Component> copies = new List<Component>();
            GameObject root = CopyObject(original, map, copies);
            root.name = original.name + "(Clone)";
            foreach (Component copy in copies) Remap(copy, map);
            if (parent != null) root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.localRotation = rotation.Value;
            if (root.activeInHierarchy) Activate(root);
            return root;
        }

        private static GameObject CopyObject(GameObject source, Dictionary<Object, Object> map, List<Component> copies)
        {
            GameObject copy = new GameObject(source.name, false) { m_activeSelf = source.activeSelf };
            map[source] = copy;
            foreach (Component component in source.Components)
            {
                // MemberwiseClone copies every instance field, private and non-serialized ones
                // too, unlike Unity's Instantiate, which copies only serialized fields and leaves
                // the others at their initial values.
                Component clone = (Component)CloneMethod.Invoke(component, null);
                clone.RenewIdentity();
                if (clone is MonoBehaviour behaviour)
                {
                    behaviour.m_awoken = false;
                    behaviour.m_started = false;
                }
                map[component] = clone;
                copies.Add(clone);
                copy.AttachComponent(clone, false);
            }
            Transform transform = copy.transform;
            transform.Children = new List<Transform>();
            transform.SetParentRaw(null);
            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CopyObject(child.gameObject, map, copies);
                childCopy.transform.SetParentRaw(transform);
                transform.Children.Add(childCopy.transform);
            }
            return copy;
        }

        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// References to objects inside the copied hierarchy point at their copies, and arrays and
        /// collections are copied, as Unity does; the copy shares no list with its original.
        /// </summary>
        private static void Remap(Component copy, Dictionary<Object, Object> map)
        {
            for (Type type = copy.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(copy);
                    if (value is Object reference && map.TryGetValue(reference, out Object mapped)) field.SetValue(copy, mapped);
                    else if (value is Array array) field.SetValue(copy, array.Clone());
                    else if (value != null && value.GetType().Namespace == "System.Collections.Generic") field.SetValue(copy, CopyCollection(value));
                }
            }
        }

        private static object CopyCollection(object collection)
        {
            Type type = collection.GetType();
            ConstructorInfo copying = type.GetConstructors().First(constructor => constructor.GetParameters().Length == 1 &&
                constructor.GetParameters()[0].ParameterType.IsInterface && constructor.GetParameters()[0].ParameterType.IsAssignableFrom(type));
            return copying.Invoke(new[] { collection });
        }

        internal static void DestroyObject(GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.Children.ToArray()) DestroyObject(child.gameObject);
            foreach (Component component in gameObject.Components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour.m_awoken) Send(behaviour, "OnDestroy");
                component.m_destroyed = true;
            }
            gameObject.transform.parent?.Children.Remove(gameObject.transform);
            gameObject.m_destroyed = true;
            Objects.Remove(gameObject);
        }

        internal static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour && behaviour.m_awoken) Send(behaviour, "OnDestroy");
            component.m_destroyed = true;
            // The component is removed at once; Unity removes it only at the end of the frame and
            // refuses to destroy a Transform at all.
            component.gameObject.Components.Remove(component);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion result = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(result.x, result.y, result.z);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds other)
        {
            Vector3 low = Vector3.Min(min, other.min);
            Vector3 high = Vector3.Max(max, other.max);
            center = (low + high) * 0.5f;
            size = high - low;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when this class is initialized, which can be later than program start,
        /// the point Unity counts from.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// Reads the plain placeholder bundles that ship with the mod: one asset a line,
    /// "GameObject NAME cx cy cz sx sy sz" (a blank visual with one renderer of those local bounds) or "Sprite NAME".
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.Ordinal);

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            AssetBundle bundle = new AssetBundle();
            foreach (string line in System.Text.Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string[] parts = line.Trim().Split(' ');
                if (parts.Length == 2 && parts[0] == "Sprite")
                {
                    bundle._assets[parts[1]] = new Sprite { name = parts[1] };
                }
                else if (parts.Length == 8 && parts[0] == "GameObject")
                {
                    float[] values = parts.Skip(2).Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();
                    GameObject visual = new GameObject(parts[1]) { m_isAsset = true };
                    visual.AddComponent<MeshRenderer>().localBounds =
                        new Bounds(new Vector3(values[0], values[1], values[2]), new Vector3(values[3], values[4], values[5]));
                    bundle._assets[parts[1]] = visual;
                }
            }
            return bundle._assets.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            _assets.TryGetValue(name, out Object asset) ? asset as T : null;
    }
}
