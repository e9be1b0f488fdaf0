// Stand-in for Unity's object model (UnityEngine): objects with Unity's null rules, game objects,
// components, transforms, the Awake/Update/OnDestroy messages, Instantiate and time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        readonly int m_id = ++s_nextId;
        internal bool m_destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => m_id;

        static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && IsNull(this);
        public override int GetHashCode() => m_id;
        public override string ToString() => name;

        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Takes effect at once in this stub: the object counts as null and OnDestroy runs within
        /// the call, while Unity delays the destruction until after the current Update loop. A
        /// Transform falls to the last branch and is only marked destroyed, with no OnDestroy,
        /// where Unity refuses to destroy a Transform on its own and logs an error.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (IsNull(o)) return;
            if (o is GameObject go) go.DestroyAll();
            else if (o is Component c && c is not Transform) c.gameObject.RemoveComponent(c);
            else o.m_destroyed = true;
        }

        /// <summary>
        /// Same as Destroy here, since Destroy already acts at once; in Unity only this one
        /// destroys immediately.
        /// </summary>
        public static void DestroyImmediate(Object o) => Destroy(o);

        /// <summary>
        /// The sort mode is ignored: results come in the order the game objects were created and
        /// their components added, where Unity sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : class
            => GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(object)original).gameObject;
            GameObject clone = Cloner.Clone(src, null, false, c => { c.transform.position = position; c.transform.rotation = rotation; });
            return Cloner.Pick(original, src, clone);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(object)original).gameObject;
            GameObject clone = Cloner.Clone(src, parent, worldPositionStays, null);
            return Cloner.Pick(original, src, clone);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool m_active = true;
        string m_name;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            m_name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Live.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Transform transform)
        {
            m_name = name;
            Attach(transform);
            Live.Add(this);
        }

        void Attach(Transform t)
        {
            t.m_gameObject = this;
            Components.Add(t);
            transform = t;
        }

        public override string name { get => m_name; set => m_name = value; }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => !m_destroyed && m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake is sent here, and only to components that have not had one; Unity also sends
        /// OnEnable and OnDisable on each change, which this stub never does.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            if (activeInHierarchy) Wake();
        }

        /// <summary>Sends Awake to every component of this hierarchy that is active and has had none.</summary>
        internal void Wake()
        {
            if (Cloner.Busy || !activeInHierarchy) return;
            foreach (Component c in Components.ToList()) c.SendAwake();
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            Components.Add(c);
            if (activeInHierarchy) c.SendAwake();
            return c;
        }

        internal void AddClonedComponent(Component c)
        {
            c.m_gameObject = this;
            Components.Add(c);
        }

        internal void RemoveComponent(Component c)
        {
            Components.Remove(c);
            c.Kill();
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyAll();
            foreach (Component c in Components.ToList()) c.Kill();
            transform.SetParent(null, true);
            m_destroyed = true;
            Live.Remove(this);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInParent<T>() => transform.FindInParents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Hierarchy(includeInactive).SelectMany(g => g.Components).OfType<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => Hierarchy(includeInactive).SelectMany(g => g.Components).Where(type.IsInstanceOfType).ToArray();

        internal IEnumerable<GameObject> Hierarchy(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToList())
                foreach (GameObject g in child.gameObject.Hierarchy(includeInactive)) yield return g;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void SendAwake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            Messages.Send(this, "Awake");
        }

        internal void Kill()
        {
            if (m_destroyed) return;
            if (m_awoken) Messages.Send(this, "OnDestroy");
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so switching it sends nothing, while in Unity enabled is a property
        /// whose changes send OnEnable and OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Finds and sends Unity's messages (Awake, Update, OnDestroy) by name, whatever their visibility.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(Component) && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Cache[(type, message)] = m;
        }

        internal static void Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"[Error  :     Unity] {c.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform m_parent;

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent == null ? this : m_parent.root;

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

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 inParent = m_parent == null ? world : m_parent.InverseTransformPoint(world);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        /// <summary>
        /// With worldPositionStays only position and rotation are kept here; Unity also adjusts
        /// localScale so that the world scale stays about the same under the new parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.Children.Remove(this);
            m_parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (gameObject != null && gameObject.activeInHierarchy) gameObject.Wake();
        }

        public bool IsChildOf(Transform t) => this == t || (m_parent != null && m_parent.IsChildOf(t));

        /// <summary>
        /// Matches only a direct child's name here; Unity's Find also follows paths such as a/b
        /// down the hierarchy.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        internal T FindInParents<T>()
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Plain settable fields here, with a fixed step of 0.05 seconds; in Unity both are
        /// read-only and set by the engine each frame.
        /// </summary>
        public static float time;
        public static float deltaTime = 0.05f;
    }

    /// <summary>
    /// An empty class here, unlike Unity's Logger, which has logging members.
    /// </summary>
    public class Logger { }

    /// <summary>
    /// Instantiate as Unity does it: every component made anew (its field initialisers run), public and
    /// [SerializeField] fields copied, [Serializable] classes, arrays and lists copied deeply, and
    /// references into the cloned hierarchy pointed at the clones. Awake runs once the clone is placed,
    /// if it is active in the hierarchy then.
    /// </summary>
    internal static class Cloner
    {
        internal static bool Busy;

        internal static GameObject Clone(GameObject src, Transform parent, bool worldPositionStays, Action<GameObject> place)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component From, Component To)>();
            GameObject root;
            Busy = true;
            try
            {
                root = Copy(src, map, pairs);
                root.name = src.name + "(Clone)";
                foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);
                if (parent != null) root.transform.SetParent(parent, worldPositionStays);
                place?.Invoke(root);
            }
            finally { Busy = false; }
            root.Wake();
            return root;
        }

        static GameObject Copy(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var t = (Transform)Activator.CreateInstance(src.transform.GetType(), true);
            var go = new GameObject(src.name, t) { layer = src.layer, tag = src.tag };
            if (!src.activeSelf) go.SetActive(false);
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            map[src] = go;
            map[src.transform] = t;
            pairs.Add((src.transform, t));
            foreach (Component c in src.Components.Where(c => c is not Transform))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AddClonedComponent(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform.Children)
                Copy(child.gameObject, map, pairs).transform.SetParent(t, false);
            return go;
        }

        static IEnumerable<FieldInfo> Serialized(Type type, Type stop)
        {
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        yield return f;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in Serialized(from.GetType(), typeof(Component)))
            {
                if (from is Transform && f.DeclaringType == typeof(Transform)) continue;
                object v = f.GetValue(from);
                if (Copyable(f.FieldType, v)) f.SetValue(to, CopyValue(v, map, depth));
            }
        }

        static bool Copyable(Type declared, object v)
        {
            if (v == null || v is string || v is Object || declared.IsValueType || v is Array) return true;
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return v;
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return copy;
                }
                case IList list when v.GetType().IsGenericType:
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map, depth + 1));
                    return copy;
                }
            }
            Type t = v.GetType();
            if (t.IsValueType || depth > 8) return v;
            object made = Activator.CreateInstance(t, true);
            foreach (FieldInfo f in Serialized(t, null))
            {
                object fv = f.GetValue(v);
                if (Copyable(f.FieldType, fv)) f.SetValue(made, CopyValue(fv, map, depth + 1));
            }
            return made;
        }

        internal static T Pick<T>(T original, GameObject src, GameObject clone) where T : Object
        {
            if (original is GameObject) return (T)(Object)clone;
            int index = src.Components.IndexOf((Component)(Object)original);
            return (T)(Object)clone.Components[index];
        }
    }
}
