// Stand-in for Unity's UnityEngine (not the engine): only the members that Tamed Creature XP and the
// other stand-ins call, doing their plain work in one process. Host, at the end, is not a Unity API:
// it is the host-side frame step that advances Time, calls Update and resumes coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        internal bool m_destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => m_instanceId;

        public static bool operator ==(Object a, Object b) => IsGone(a) ? IsGone(b) : !IsGone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_instanceId;
        private static bool IsGone(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        /// <summary>Copies a GameObject, its children and its components' serialized fields.</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>The copy is made under the parent: it wakes only when active in the hierarchy there.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Only a GameObject can be copied here: passing a component as the original throws
            // InvalidCastException. Unity instead clones that component's whole GameObject and
            // returns the matching component of the copy.
            var source = (GameObject)(Object)original;
            var clone = CloneObject(source, map);
            clone.name = source.name + "(Clone)";
            if (parent != null) { clone.transform.parent = parent; clone.transform.localPosition = source.transform.localPosition; }
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            if (clone.activeInHierarchy) clone.Wake();
            return (T)(Object)clone;
        }

        private static GameObject CloneObject(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name);
            clone.SetActive(source.activeSelf);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localPosition = source.transform.localPosition;
            foreach (var component in source.m_components)
                if (!(component is Transform)) map[component] = clone.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            foreach (var child in source.transform.m_children)
                CloneObject(child.gameObject, map).transform.parent = clone.transform;
            return clone;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            // Only public fields are copied, so a private field marked [SerializeField] keeps the
            // value its constructor gave it. Unity copies such fields too.
            for (var type = from.GetType(); type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized && IsSerialized(field.FieldType)) field.SetValue(to, Copy(field.GetValue(from), map));
        }

        // Unity serializes plain values, object references, arrays, lists and [Serializable]
        // classes; dictionaries and delegates keep the value the new object was built with.
        private static bool IsSerialized(Type type) =>
            type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || type.IsArray || typeof(IList).IsAssignableFrom(type)
            || (type.IsSerializable && !typeof(IDictionary).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type));

        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            if (value is Object reference) return map.TryGetValue(reference, out var mapped) ? mapped : reference;
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (var i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Copy(item, map));
                return copy;
            }
            var clone = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, clone, map);
            return clone;
        }

        /// <summary>The stand-in has one scene that is never unloaded, so every object already outlives it.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>As in Unity, the object goes at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !Host.s_destroyed.Contains(obj)) Host.s_destroyed.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (var component in go.m_components.ToArray()) DestroyNow(component);
                go.transform.parent = null;
            }
            else if (obj is Component component)
            {
                // Only OnDestroy is sent. Unity also sends OnDisable first to a behaviour that was
                // enabled and active, and it sends OnDisable when an object is turned off, which
                // SetActive here never does.
                if (component.m_awake) Host.Send(component, "OnDestroy");
                MonoBehaviour.s_awake.Remove(component as MonoBehaviour);
            }
            obj.m_destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            if (activeInHierarchy) Wake();
        }

        internal Component Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        /// <summary>
        /// Only Awake is sent, once per behaviour. Unity also sends OnEnable after Awake, OnEnable
        /// again on each reactivation, and Start before the first Update; none of these happen
        /// here.
        /// </summary>
        internal void Wake()
        {
            foreach (var component in m_components.ToArray())
            {
                if (component.m_awake || !(component is MonoBehaviour behaviour)) continue;
                component.m_awake = true;
                MonoBehaviour.s_awake.Add(behaviour);
                Host.Send(component, "Awake");
            }
            foreach (var child in transform.m_children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy) Wake();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in m_components) if (component is T found && !component.m_destroyed) return found;
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (var current = transform; current != null; current = current.parent)
            {
                var found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var component in m_components) if (component is T match && !component.m_destroyed) found.Add(match);
            foreach (var child in transform.m_children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awake;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        public Vector3 localPosition;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        /// <summary>Setting the parent keeps the world position, as Unity does.</summary>
        public Transform parent
        {
            get => m_parent;
            set
            {
                var world = position;
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
                position = world;
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> s_awake = new List<MonoBehaviour>();

        /// <summary>Runs the routine up to its first yield now; the host step resumes it later.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { m_owner = this, m_routine = routine };
            // A coroutine here keeps running while its owner's object is inactive, and stops only
            // once the owner is destroyed (see Step). Unity stops all of a behaviour's coroutines
            // when its GameObject is deactivated.
            if (coroutine.Resume()) Host.s_coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal float m_resumeAt;

        internal bool Resume()
        {
            if (!m_routine.MoveNext()) return false;
            // Any yielded value other than WaitForSeconds waits only until the next frame,
            // including a nested Coroutine or IEnumerator. Unity waits for a nested coroutine to
            // finish.
            m_resumeAt = Time.time + (m_routine.Current is WaitForSeconds wait ? wait.m_seconds : 0f);
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This is a plain constructor call with a new() constraint. Unity's CreateInstance has no
        /// such constraint and sends Awake and OnEnable to the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        private Material[] m_instances;

        /// <summary>Per-renderer copies of the shared materials, made on first use.</summary>
        public Material[] materials => m_instances ?? (m_instances = Array.ConvertAll(sharedMaterials, m => m == null ? null : new Material(m)));
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            foreach (var pair in source.m_colors) m_colors[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Only colors that were set or copied count here. In Unity, HasProperty asks the
        /// material's shader and is true for a declared property even if it was never set.
        /// </summary>
        public bool HasProperty(string propertyName) => m_colors.ContainsKey(propertyName);
        public Color GetColor(string propertyName) => m_colors.TryGetValue(propertyName, out var color) ? color : default;
        public void SetColor(string propertyName, Color color) => m_colors[propertyName] = color;
    }

    public class Light : Component
    {
        public Color color;
        public float range;
        public float intensity;
    }

    public class Sprite : Object { }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { None = 0, P = 112 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Host.s_keysDown.Contains(key);
    }

    /// <summary>Not a Unity API: what the engine does between frames, driven by the host program.</summary>
    public static class Host
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
        internal static readonly List<Object> s_destroyed = new List<Object>();

        /// <summary>The key counts as pressed during the next frame.</summary>
        public static void PressKey(KeyCode key) => s_keysDown.Add(key);

        /// <summary>
        /// One frame: Time advances, Update runs on live behaviours, due coroutines resume, and the
        /// objects destroyed during the frame go.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var behaviour in MonoBehaviour.s_awake.ToArray())
                if (behaviour != null && behaviour.gameObject.activeInHierarchy) Send(behaviour, "Update");
            foreach (var coroutine in s_coroutines.ToArray())
                if (coroutine.m_owner == null || (Time.time + 0.0001f >= coroutine.m_resumeAt && !coroutine.Resume())) s_coroutines.Remove(coroutine);
            s_keysDown.Clear();
            foreach (var obj in s_destroyed.ToArray()) { s_destroyed.Remove(obj); Object.DestroyNow(obj); }
        }

        /// <summary>Steps frames of the given length until the given time has passed.</summary>
        public static void Run(float seconds, float frame = 0.1f)
        {
            for (var passed = 0f; passed < seconds - 0.0001f; passed += frame) Step(frame);
        }

        internal static void Send(Component component, string message)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                // As Unity does, an exception in one behaviour is logged and the frame goes on.
                try { method.Invoke(component, null); }
                catch (TargetInvocationException ex) { Console.WriteLine("[Unity] " + component.GetType().Name + "." + message + ": " + ex.InnerException); }
                return;
            }
        }
    }
}
