/*
 * Stand-in for UnityEngine's object model: Object (a destroyed object compares equal to null),
 * GameObject and Transform hierarchies with local and world transforms, components, the active
 * hierarchy, MonoBehaviour messages (Awake when first active, Start on the next frame, Update,
 * OnDestroy), coroutines with WaitForSeconds on simulated time, Instantiate and end-of-frame
 * Destroy. Simulation is the stand-in-only way for a host to run frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool m_destroyed;
        private string m_name;
        public virtual string name { get => m_name; set => m_name = value; }

        private static bool Missing(Object o) => (object)o == null || o.m_destroyed;
        public static implicit operator bool(Object o) => !Missing(o);
        public static bool operator ==(Object a, Object b) => Missing(a) || Missing(b) ? Missing(a) && Missing(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Missing(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Scene.Clone(original, null, true);
            clone.transform.localPosition = position;
            clone.transform.localRotation = rotation;
            Scene.Wake(clone);
            return clone;
        }

        /// <summary>Every caller passes worldPositionStays false: the clone keeps the original's local transform.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject clone = Scene.Clone(original, parent, true);
            Scene.Wake(clone);
            return clone;
        }

        /// <summary>Takes effect at the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (obj) Scene.Doomed.Add(obj); }

        public static void DestroyImmediate(Object obj) => Scene.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object obj) => Scene.Persistent.Add(obj as GameObject ?? ((Component)obj).gameObject);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
            Scene.Roots.Add(this);
        }

        /// <summary>The first active object of that name in the scene.</summary>
        public static GameObject Find(string name) =>
            Scene.Roots.SelectMany(root => root.Search(typeof(Transform), false)).Select(t => t.gameObject).FirstOrDefault(o => o.name == name);
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            if (value) Scene.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            Scene.Wake(this);
            return component;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => (T)Search(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => Search(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive) => Search(type, includeInactive).FirstOrDefault();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Search(type, includeInactive).ToArray();
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform current = transform; current != null; current = current.parent)
                if (current.gameObject.GetComponent(typeof(T)) is T found) return found;
            return null;
        }

        internal IEnumerable<Component> Search(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component component in m_components.ToArray())
                if (type.IsInstanceOfType(component)) yield return component;
            foreach (Transform child in transform.m_children.ToArray())
                foreach (Component component in child.gameObject.Search(type, includeInactive))
                    yield return component;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() where T : Component => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : Component => m_gameObject.GetComponentInParent<T>();
    }

    public sealed class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            if (m_parent != null) m_parent.m_children.Remove(this); else Scene.Roots.Remove(gameObject);
            m_parent = value;
            if (value != null) value.m_children.Add(this); else Scene.Roots.Add(gameObject);
            if (worldPositionStays) { this.position = position; this.rotation = rotation; }
            Scene.Wake(gameObject);
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { m_routine = routine, m_owner = this };
            Scene.Coroutines.Add(coroutine);
            Scene.Step(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator m_routine;
        internal MonoBehaviour m_owner;
        internal float m_resumeTime;
        internal int m_resumeFrame;
        internal bool m_done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>Pixels kept in memory; Apply is where the real engine would upload them.</summary>
    public sealed class Texture2D : Object
    {
        private readonly Color[] m_pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; m_pixels = new Color[width * height]; }
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;
        public void Apply() { }
    }

    /// <summary>Stand-in only: the host's frame loop.</summary>
    public static class Simulation
    {
        /// <summary>Runs one frame: pending Starts, Updates, due coroutines, then end-of-frame destroys.</summary>
        public static void Frame(float deltaTime = 0.1f)
        {
            Time.frameCount++;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Scene.PendingStart.ToArray())
                if (behaviour.isActiveAndEnabled && Scene.PendingStart.Remove(behaviour))
                    Scene.Call(behaviour, "Start");
            foreach (MonoBehaviour behaviour in Scene.Behaviours.ToArray())
                if (behaviour.isActiveAndEnabled && !Scene.PendingStart.Contains(behaviour))
                    Scene.Call(behaviour, "Update");
            foreach (Coroutine coroutine in Scene.Coroutines.ToArray())
                if (coroutine.m_owner && coroutine.m_owner.isActiveAndEnabled
                    && Time.frameCount >= coroutine.m_resumeFrame && Time.time >= coroutine.m_resumeTime)
                    Scene.Step(coroutine);
            Scene.Coroutines.RemoveAll(coroutine => coroutine.m_done || !coroutine.m_owner);
            while (Scene.Doomed.Count > 0)
            {
                Object[] doomed = Scene.Doomed.ToArray();
                Scene.Doomed.Clear();
                foreach (Object obj in doomed) Scene.DestroyNow(obj);
            }
        }

        /// <summary>Runs frames until the given simulated time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            for (float passed = 0f; passed < seconds - 0.0001f; passed += deltaTime) Frame(deltaTime);
        }

        /// <summary>Destroys every root object not kept with DontDestroyOnLoad, as a scene change would.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject root in Scene.Roots.ToArray())
                if (!Scene.Persistent.Contains(root)) Scene.DestroyNow(root);
            Scene.Doomed.Clear();
        }
    }

    internal static class Scene
    {
        internal static readonly HashSet<GameObject> Roots = new HashSet<GameObject>();
        internal static readonly HashSet<GameObject> Persistent = new HashSet<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> PendingStart = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Wake(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (Component component in gameObject.m_components.ToArray())
            {
                if (component.m_awoken || component.m_destroyed || !(component is MonoBehaviour behaviour)) continue;
                component.m_awoken = true;
                Behaviours.Add(behaviour);
                PendingStart.Add(behaviour);
                Call(behaviour, "Awake");
            }
            foreach (Transform child in gameObject.transform.m_children.ToArray()) Wake(child.gameObject);
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            (Type, string) key = (behaviour.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = key.Item1; method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            try
            {
                if (method.Invoke(behaviour, null) is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException exception)
            {
                // As in the engine, an exception in a message is logged and the frame goes on.
                Console.Error.WriteLine($"{behaviour.GetType().Name}.{message}: {exception.InnerException}");
            }
        }

        internal static void Step(Coroutine coroutine)
        {
            if (!coroutine.m_routine.MoveNext()) { coroutine.m_done = true; return; }
            coroutine.m_resumeFrame = Time.frameCount + 1;
            coroutine.m_resumeTime = coroutine.m_routine.Current is WaitForSeconds wait ? Time.time + wait.m_seconds : 0f;
        }

        internal static GameObject Clone(GameObject original, Transform parent, bool root)
        {
            GameObject clone = new GameObject(original.name + (root ? "(Clone)" : "")) { m_active = original.m_active };
            if (parent != null)
            {
                Roots.Remove(clone);
                clone.transform.m_parent = parent;
                parent.m_children.Add(clone.transform);
            }
            clone.transform.localPosition = original.transform.localPosition;
            clone.transform.localRotation = original.transform.localRotation;
            clone.transform.localScale = original.transform.localScale;
            foreach (Component component in original.m_components)
            {
                if (component is Transform) continue;
                Component copy = (Component)component.ShallowCopy();
                copy.m_gameObject = clone;
                copy.m_awoken = false;
                // Lists and arrays are copied, so the clone never shares its contents with the original.
                foreach (FieldInfo field in copy.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object value = field.GetValue(copy);
                    if (value is Array array) field.SetValue(copy, array.Clone());
                    else if (value is IList list && value.GetType().IsGenericType)
                        field.SetValue(copy, Activator.CreateInstance(value.GetType(), list));
                }
                clone.m_components.Add(copy);
            }
            foreach (Transform child in original.transform.m_children) Clone(child.gameObject, clone.transform, false);
            return clone;
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component component in gameObject.m_components.ToArray()) DestroyNow(component);
                gameObject.transform.m_parent?.m_children.Remove(gameObject.transform);
                Roots.Remove(gameObject);
                Persistent.Remove(gameObject);
                gameObject.m_destroyed = true;
                return;
            }
            Component destroyed = (Component)obj;
            destroyed.m_destroyed = true;
            if (!(destroyed is Transform)) destroyed.gameObject.m_components.Remove(destroyed);
            if (destroyed is MonoBehaviour behaviour)
            {
                Behaviours.Remove(behaviour);
                PendingStart.Remove(behaviour);
                if (behaviour.m_awoken) Call(behaviour, "OnDestroy");
            }
        }
    }
}
