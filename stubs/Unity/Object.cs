// Stand-in for UnityEngine's Object, GameObject, Component and their life cycle (no engine is served here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        private string objectName = "";
        // A component carries its object's name, as in Unity.
        public string name
        {
            get { return this is Component c && c.gameObject != null ? c.gameObject.name : objectName; }
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else objectName = value; }
        }

        public int GetInstanceID() { return id; }
        public override string ToString() { return name; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return id; }

        private static bool Alive(Object o) { return (object)o != null && !o.destroyed; }
        public static implicit operator bool(Object o) { return Alive(o); }
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Destruction here is immediate, whereas Unity defers Destroy until the end of the current
        /// frame, so the object would stay usable until then.
        /// </summary>
        public static void Destroy(Object o) { DestroyImmediate(o); }
        public static void Destroy(Object o, float delay) { Frames.After(delay, () => DestroyImmediate(o)); }
        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)Copy(original, null, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Copy(original, parent, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Copy(original, null, t => { t.position = position; t.rotation = rotation; });
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Copy(original, parent, t => { t.position = position; t.rotation = rotation; });
        }

        // The copy is placed before its Awake runs, as in Unity.
        private static Object Copy(Object original, Transform parent, Action<Transform> place)
        {
            GameObject source = original is GameObject go ? go : original is Component c ? c.gameObject : null;
            // Anything that is neither a GameObject nor a Component gets a shallow copy here, with
            // its fields shared and no "(Clone)" suffix; Unity copies its serialized data and
            // appends "(Clone)" to the name.
            if (source == null) return (Object)original.MemberwiseClone();
            GameObject copy = source.Clone(parent);
            copy.name = source.name + "(Clone)";
            place?.Invoke(copy.transform);
            copy.AwakeAll();
            return original is Component comp ? (Object)copy.GetComponent(comp.GetType()) : copy;
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Type transformType = types.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            Transform t = (Transform)Activator.CreateInstance(transformType, true);
            t.gameObject = this;
            components.Add(t);
            All.Add(this);
            foreach (Type type in types) if (type != transformType) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only this object's own components get OnEnable or OnDisable, disabled behaviours
        /// included; Unity also notifies children whose active state in the hierarchy changes, and
        /// it skips disabled behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = active;
            active = value;
            if (value && !was) { foreach (Component c in components.ToList()) Frames.Call(c, "OnEnable"); Frames.Activated(); }
            if (!value && was) foreach (Component c in components.ToList()) Frames.Call(c, "OnDisable");
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (!type.IsInstanceOfType(components[0])) components[0] = (Component)Activator.CreateInstance(type, true);
                components[0].gameObject = this;
                return components[0];
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Frames.Added(c);
            return c;
        }
        internal void RemoveComponent(Component c)
        {
            // Destroying a Transform is ignored without a word; Unity refuses it too, but logs an
            // error.
            if (c is Transform) return;
            c.destroyed = true;
            components.Remove(c);
            Frames.Call(c, "OnDestroy");
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
        public Component[] GetComponents(Type type) { return components.Where(type.IsInstanceOfType).ToArray(); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            if (!includeInactive && !active) return found.ToArray();
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.Children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
        /// <summary>
        /// Inactive ancestors are searched too, whereas Unity's parameterless GetComponentInParent
        /// looks only at active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        internal IEnumerable<Component> Components { get { return components; } }

        /// <summary>
        /// Names are compared whole, whereas Unity also reads a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) { return All.FirstOrDefault(g => g.name == name && g.activeInHierarchy); }

        internal void Kill()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Kill();
            foreach (Component c in components.ToList()) { Frames.Call(c, "OnDestroy"); c.destroyed = true; }
            destroyed = true;
            transform.SetParent(null);
            All.Remove(this);
        }

        // A copy of this object, its components' fields and its children.
        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(name, transform.GetType()) { active = active, tag = tag, layer = layer };
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            CloneInto(copy, map);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            FixReferences(copy, map);
            return copy;
        }

        private void CloneInto(GameObject copy, Dictionary<object, object> map)
        {
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (Component c in components.Skip(1))
            {
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.Children)
            {
                GameObject cg = new GameObject(child.gameObject.name, child.GetType()) { active = child.gameObject.active, tag = child.gameObject.tag, layer = child.gameObject.layer };
                child.gameObject.CloneInto(cg, map);
                cg.transform.SetParent(copy.transform, false);
                cg.transform.localPosition = child.localPosition;
                cg.transform.localRotation = child.localRotation;
                cg.transform.localScale = child.localScale;
            }
        }

        private static void FixReferences(GameObject copy, Dictionary<object, object> map)
        {
            foreach (KeyValuePair<object, object> pair in map.ToList())
            {
                if (!(pair.Key is Component from) || from is Transform) continue;
                Component to = (Component)pair.Value;
                for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Serialized(f)) f.SetValue(to, CopyValue(f.GetValue(from), map));
            }
        }

        // Like Unity, only public fields and [SerializeField] ones are copied; serializable classes,
        // arrays and lists by value, objects by reference (into the copy where they lie inside it).
        private static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return Copyable(f.FieldType);
        }
        private static bool Copyable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Copyable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0]);
            return t.IsValueType || t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t);
        }
        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            Type t = value.GetType();
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (value is Array a)
            {
                Array c = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (value is System.Collections.IList list && t.IsGenericType)
            {
                System.Collections.IList c = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (object e in list) c.Add(CopyValue(e, map));
                return c;
            }
            object copy = t.IsValueType ? value : Activator.CreateInstance(t, true);
            for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) f.SetValue(copy, CopyValue(f.GetValue(value), map));
            return copy;
        }

        internal void AwakeAll()
        {
            foreach (Component c in components.ToList()) Frames.Added(c);
            foreach (Transform child in transform.Children.ToList()) child.gameObject.AwakeAll();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public string tag { get { return gameObject.tag; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return gameObject.GetComponents(type); }
        public bool TryGetComponent<T>(out T component) { return gameObject.TryGetComponent(out component); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) { return Frames.Start(this, routine); }
        public void Invoke(string method, float delay) { Frames.After(delay, () => Frames.Call(this, method)); }
        public void InvokeRepeating(string method, float delay, float rate) { Frames.Repeat(this, method, delay, rate); }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This is only a constructor call, so no Awake or OnEnable runs and T needs a public
        /// parameterless constructor; Unity has neither of these limits.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal Stack<System.Collections.IEnumerator> Stack = new Stack<System.Collections.IEnumerator>();
        internal float WaitUntil;
        internal bool Done;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
}
