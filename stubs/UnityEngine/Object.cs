// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public partial class Object
    {
        internal static readonly HashSet<Object> live = new();
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objName = "";
        public Object() { live.Add(this); }
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => o is Object u ? ReferenceEquals(this, u) : o == null && destroyed;
        public override int GetHashCode() => id;
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// A dead or null object is skipped without a message; the queued object is destroyed at
        /// Time.time + t when the loop drains the queue.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) { if (!Dead(obj)) EngineLoop.destroyQueue.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }
        /// <summary>
        /// A child object moves its whole root into the don't-destroy scene here, whereas Unity
        /// only warns and leaves a non-root object where it is; only the root's scene field is set,
        /// not its children's.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.scene = SceneManager.dontDestroyScene;
        }

        public static T FindObjectOfType<T>() where T : Object => Find<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>().ToArray();
        static IEnumerable<T> Find<T>() where T : Object => live.OfType<T>().ToArray().Where(o => !o.destroyed && (o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.gameObject.activeInHierarchy,
            _ => true
        }));

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, (position, rotation), false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, (position, rotation), false);

        static Object Clone(Object original, Transform parent, (Vector3, Quaternion)? pose, bool stays)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                typeof(Object).GetField(nameof(id), BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(copy, ++nextId);
                GameObject.CopyFields(original, copy, new());
                live.Add(copy); copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var go = GameObject.CloneTree(srcGo, map);
            go.name = srcGo.name + "(Clone)";
            var t = go.transform;
            if (stays) pose = (srcGo.transform.position, srcGo.transform.rotation);
            if (parent != null) t.SetParent(parent, false);
            if (pose is var (p, r)) t.SetPositionAndRotation(p, r);
            foreach (var (s, c) in map) if (s is Component) GameObject.CopyFields(s, c, map);
            go.scene = parent != null ? parent.gameObject.scene : SceneManager.GetActiveScene();
            go.Activate();
            return original is GameObject ? go : map[original];
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true)!;
            Messages.Send(o, "Awake"); Messages.Send(o, "OnEnable");
            return o;
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Scene scene;
        [ThreadStatic] internal static GameObject pending;
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name; scene = SceneManager.GetActiveScene();
            Create(typeof(Transform));
            foreach (var t in components) AddComponent(t);
        }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool CompareTag(string t) => tag == t;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        Component Create(Type type)
        {
            var prev = pending; pending = this;
            try { var c = (Component)Activator.CreateInstance(type, true)!; components.Add(c); return c; }
            finally { pending = prev; }
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                var old = transform; components.RemoveAt(0); var prev = pending; pending = this;
                var nt = (Transform)Activator.CreateInstance(type, true)!; pending = prev;
                components.Insert(0, nt); nt.TakeOver(old); old.destroyed = true; live.Remove(old);
                return nt;
            }
            var c = Create(type);
            if (activeInHierarchy) c.Activate();
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)InChildren(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)InParent(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => InParent(typeof(T), includeInactive).Cast<T>().ToArray();
        internal IEnumerable<Component> InChildren(Type type, bool inactive)
        {
            if (!inactive && !activeInHierarchy) yield break;
            foreach (var c in components.ToArray()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            foreach (var ch in transform.children.ToArray()) foreach (var c in ch.gameObject.InChildren(type, inactive)) yield return c;
        }
        internal IEnumerable<Component> InParent(Type type, bool inactive)
        {
            for (var t = transform; t is not null; t = t.parent)
                if (inactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components.ToArray()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Tree().Where(g => g.activeInHierarchy).ToHashSet();
            active = value;
            if (value) Activate();
            else foreach (var g in before) foreach (var c in g.components.ToArray()) c.Deactivate();
        }
        internal IEnumerable<GameObject> Tree() { yield return this; foreach (var c in transform.children.ToArray()) foreach (var g in c.gameObject.Tree()) yield return g; }
        internal void Activate()
        {
            foreach (var g in Tree().ToArray()) if (g.activeInHierarchy) foreach (var c in g.components.ToArray()) if (!c.destroyed) c.Activate();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            var wasActive = activeInHierarchy;
            foreach (var ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) { if (wasActive) c.Deactivate(); c.Dispose(); }
            transform.parent?.children.Remove(transform);
            base.DestroyNow();
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, active = src.active };
            map[src] = go;
            foreach (var c in src.components.Where(c => !c.destroyed))
            {
                Component n;
                if (c is Transform st)
                {
                    if (c.GetType() != typeof(Transform)) go.AddComponent(c.GetType());
                    n = go.transform; var t = (Transform)n;
                    t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
                }
                else n = go.Create(c.GetType());
                map[c] = n;
            }
            foreach (var ch in src.transform.children) CloneTree(ch.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
        static readonly HashSet<Type> engineBases = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
        /// <summary>
        /// Fields of user types are copied only when public and serializable, so private fields
        /// marked SerializeField keep the values the new component was constructed with, whereas
        /// Unity's Instantiate copies them too.
        /// </summary>
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); !engineBases.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (t.Assembly == typeof(Object).Assembly || !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && f.IsPublic && Serializable(f.FieldType))
                        f.SetValue(dst, Copy(f.GetValue(src), map, 0));
            if (src is Behaviour sb) ((Behaviour)dst).enabledField = sb.enabledField;
        }
        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsArray ? Serializable(t.GetElementType()) : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? Serializable(t.GetGenericArguments()[0])
            : t.IsValueType && t.Assembly == typeof(Object).Assembly || t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType && t.Namespace?.StartsWith("System") != true);
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            var t = v?.GetType();
            switch (v)
            {
                case null or string: return v;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!t.GetElementType().IsPrimitive) for (var i = 0; i < arr.Length; i++) arr.SetValue(Copy(arr.GetValue(i), map, depth + 1), i);
                    return arr;
                case IList l when t.IsGenericType:
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var e in l) list.Add(Copy(e, map, depth + 1));
                    return list;
                case IDictionary d:
                    var dict = (IDictionary)Activator.CreateInstance(t, true);
                    foreach (DictionaryEntry e in d) dict[e.Key] = Copy(e.Value, map, depth + 1);
                    return dict;
            }
            if (t.IsPrimitive || t.IsEnum || depth > 8 || !t.IsDefined(typeof(SerializableAttribute), false) || t.Namespace?.StartsWith("System") == true) return v;
            var c = memberwise.Invoke(v, null);
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(c, Copy(f.GetValue(v), map, depth + 1));
            return c;
        }
    }

    public partial class Component : Object
    {
        internal readonly GameObject gameObjectField;
        internal bool awoken;
        public Component() { gameObjectField = GameObject.pending; }
        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField?.transform;
        public override string name { get => gameObjectField?.name ?? ""; set { if (gameObjectField != null) gameObjectField.name = value; } }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        internal virtual void Activate() { if (!awoken) { awoken = true; Messages.Send(this, "Awake"); } }
        internal virtual void Deactivate() { }
        /// <summary>
        /// As in Unity, OnDestroy is sent only to a component that has received Awake, so one that
        /// never became active is removed without it.
        /// </summary>
        internal virtual void Dispose() { if (awoken) Messages.Send(this, "OnDestroy"); destroyed = true; live.Remove(this); }
        internal override void DestroyNow()
        {
            if (destroyed || this is Transform) return;
            if (gameObject.activeInHierarchy) Deactivate();
            Dispose(); gameObject.components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        internal bool enabledField = true, isEnabled;
        public bool enabled
        {
            get => enabledField;
            set { if (enabledField == value) return; enabledField = value; if (gameObject.activeInHierarchy) { if (value) Activate(); else Deactivate(); } }
        }
        public bool isActiveAndEnabled => enabledField && gameObject.activeInHierarchy;
        internal override void Activate()
        {
            base.Activate();
            if (enabledField && !isEnabled && !destroyed && gameObject.activeInHierarchy) { isEnabled = true; Messages.Send(this, "OnEnable"); }
        }
        internal override void Deactivate() { if (isEnabled) { isEnabled = false; Messages.Send(this, "OnDisable"); } }
    }
}
