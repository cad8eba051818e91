// Stand-in for Unity's object model: Object (with Unity's null), GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject, Instantiate with reference remapping, Destroy and the scene searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        // Every live object, in the order made: what the scene searches look through.
        internal static readonly List<Object> Live = new();
        static int ids;
        readonly int id = ++ids;
        [SerializeField] internal string objectName = "";
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        [SerializeField] public HideFlags hideFlags;
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().Name})";

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) && Dead(b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Dead(this);
        public override int GetHashCode() => id;

        // Instantiate: the whole hierarchy with its components' fields; references into it point at the copies.
        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Copy(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Copy(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Copy(original, parent, true, (position, rotation));

        static T Copy<T>(T original, Transform parent, bool worldStays, (Vector3, Quaternion)? at) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var so = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, so, new Dictionary<Object, Object>());
                so.name = original.name + "(Clone)";
                return (T)so;
            }
            var source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = Clone(source, map);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in map.ToList()) if (from is not GameObject && from is not Transform) CopyFields(from, to, map);
            var t = root.transform;
            var src = source.transform;
            if (at is { } pose)
            {
                t.SetParent(parent, false);
                t.position = pose.Item1;
                t.rotation = pose.Item2;
            }
            else if (parent != null && worldStays)
            {
                t.SetParent(parent, false);
                t.position = src.position;
                t.rotation = src.rotation;
            }
            else
            {
                t.SetParent(parent, false);
                if (parent == null) { t.localPosition = src.position; t.localRotation = src.rotation; }
            }
            Frames.Wake(root);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false);
            map[source] = copy;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.hideFlags = source.hideFlags;
            copy.activeSelf = source.activeSelf;
            var t = copy.transform;
            map[source.transform] = t;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(n);
                map[c] = n;
            }
            foreach (var child in source.transform.children)
                Clone(child.gameObject, map).transform.SetParent(t, false);
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> fields = new();

        // Unity's serialized fields: the public ones and those marked SerializeField.
        static FieldInfo[] Fields(Type type)
        {
            // Fields of any type pass this filter here, dictionaries included; Unity leaves types
            // that it cannot serialize at the value the new object's constructor gives.
            if (fields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => !x.IsInitOnly && !x.IsDefined(typeof(NonSerializedAttribute)) && (x.IsPublic || x.IsDefined(typeof(SerializeField)))
                        && !typeof(Delegate).IsAssignableFrom(x.FieldType)));
            return fields[type] = list.ToArray();
        }

        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var n) ? n : o;
                case Array a when a.GetType().GetElementType().IsSubclassOf(typeof(Object)):
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                    return copy;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(Remap(e, map));
                    return list;
                // Other values, such as instances of serializable classes, are handed over by
                // reference here, so the clone and the original share them; Unity copies them by
                // value.
                default: return v;
            }
        }

        /// <summary>Destroyed at the end of the frame; children and components with it.</summary>
        public static void Destroy(Object o)
        {
            if (o) Frames.Doomed.Add(o);
        }

        public static void DestroyImmediate(Object o) => Kill(o);

        internal static void Kill(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject g:
                    foreach (var child in g.transform.children.ToList()) Kill(child.gameObject);
                    foreach (var c in g.components.ToList()) Kill(c);
                    g.transform.SetParent(null, false);
                    break;
                // Destroying a Transform does nothing here; Unity refuses it and logs an error.
                case Transform:
                    return;
                case Component c:
                    if (c is MonoBehaviour m) m.StopAllCoroutines();
                    // No OnDisable runs before OnDestroy here; Unity calls it first for a
                    // behaviour that was enabled and active.
                    if (c is Behaviour { awoken: true }) Frames.Call(c, "OnDestroy");
                    c.gameObject.components.Remove(c);
                    break;
            }
            o.destroyed = true;
            Live.Remove(o);
        }

        /// <summary>
        /// The body is empty here; Unity moves the root object into a scene that survives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        static bool Findable(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy && (g.hideFlags & HideFlags.DontSave) == 0,
            Component c => c.gameObject.activeInHierarchy && (c.gameObject.hideFlags & HideFlags.DontSave) == 0,
            _ => false,
        };

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => !o.destroyed && Findable(o)).ToArray();
        public static Object[] FindObjectsOfType(Type type) => Live.Where(o => type.IsInstanceOfType(o) && !o.destroyed && Findable(o)).ToArray();
        internal static T[] All<T>() => Live.OfType<T>().ToArray();
    }

    public class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs here; Unity calls them on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        [SerializeField] internal bool activeSelfField = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool wake)
        {
            this.name = name;
            Attach(new Transform());
            if (wake) Frames.Wake(this);
        }

        internal void Attach(Component c) { c.owner = this; components.Add(c); }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get => activeSelfField; internal set => activeSelfField = value; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // UI components stand on a RectTransform, which takes the plain Transform's place.
        internal RectTransform UseRectTransform()
        {
            if (transform is RectTransform r) return r;
            var old = transform;
            r = new RectTransform { owner = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            components[0] = r;
            if (old.parentField is { } p) { p.children[p.children.IndexOf(old)] = r; r.parentField = p; }
            foreach (var c in old.children) { c.parentField = r; r.children.Add(c); }
            old.destroyed = true;
            Live.Remove(old);
            return r;
        }

        /// <summary>
        /// Activating calls only Awake here, and deactivating calls nothing; Unity also calls
        /// OnEnable and OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) Frames.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Frames.Wake(this);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } c && c is Object o && o) return c;
            return default;
        }

        // This object and everything under it, depth first; inactive ones only when asked for.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new(Vector3.zero, type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : Vector3.one) };
            go.AddComponent<MeshRenderer>();
            // Every primitive gets a BoxCollider and unit-sized bounds here. Unity gives spheres a
            // SphereCollider, capsules and cylinders a CapsuleCollider, and planes and quads a
            // MeshCollider, and its plane spans 10 units.
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool enabledField = true;
        internal bool awoken, started;
        /// <summary>
        /// Setting this calls no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get => enabledField; set => enabledField = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            Frames.Routines.Add(c);
            // On an inactive object, the first Step marks the coroutine done and it is returned
            // without a message; Unity logs an error and starts nothing.
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
    }
}
