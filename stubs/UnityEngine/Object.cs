// Stand-in for the engine's object model: Object (null semantics of destroyed objects, Destroy, Instantiate),
// GameObject, Component, Behaviour, MonoBehaviour (messages found by reflection, coroutines), ScriptableObject, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661
    public class Object
    {
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();
        private static int s_nextId;
        private int m_id;
        internal string m_name = "";
        internal bool m_dying, m_destroyed;

        public Object() { m_id = ++s_nextId; s_live.Add(this); }
        public string name
        {
            get => this is Component c && c.m_go is not null ? c.m_go.m_name : m_name;
            set { if (this is Component c && c.m_go is not null) c.m_go.m_name = value; else m_name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool Alive(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object x, Object y) => Alive(x) ? Alive(y) && ReferenceEquals(x, y) : !Alive(y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => Alive(exists);

        /// <summary>
        /// Destruction happens at once in this stub. OnDisable and OnDestroy run inside the call,
        /// and right after it the object compares equal to null and GetComponent no longer finds
        /// it. Unity instead delays the actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (Alive(obj) && !obj.m_dying) obj.DestroyNow(); }
        public static void Destroy(Object obj, float t) { if (t > 0f) EngineLoop.DestroyLater(obj, Time.time + t); else Destroy(obj); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which moves the object's root to a separate
        /// scene so that it survives loading another scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() => MarkDestroyed();
        internal void MarkDestroyed() { m_dying = m_destroyed = true; s_live.Remove(this); }
        internal static MissingReferenceException Missing(Object o) => new MissingReferenceException("The object of type '" + o.GetType().Name + "' has been destroyed but you are still trying to access it.");

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().Where(o => o is not Component c || c.m_go is not null && c.m_go.activeInHierarchy).ToArray();

        public static Object Instantiate(Object original) => Clone(original, null, false, default, default, false);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, default, default, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, false, default, default, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation, false);

        // Clones the way the engine does: a GameObject with its children and components (serialized fields copied,
        // references into the cloned hierarchy remapped), other objects field by field; the clone is named "<name>(Clone)".
        private static Object Clone(Object original, Transform parent, bool pose, Vector3 position, Quaternion rotation, bool worldStays)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original.GetType(), original, copy, new Dictionary<Object, Object>(), 0);
                copy.AfterClone();
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).m_go;
            var map = new Dictionary<Object, Object>();
            GameObject root = Shell(source, map, null);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && c is not Transform) CopyFields(c.GetType(), c, pair.Value, map, 0);
            root.m_name = source.m_name + "(Clone)";
            Transform t = root.m_transform, from = source.m_transform;
            if (parent is not null) t.SetParent(parent, false);
            if (pose) { t.position = position; t.rotation = rotation; }
            else if (parent is null || worldStays) { t.position = from.position; t.rotation = from.rotation; }
            root.m_activeSelf = source.m_activeSelf;
            if (root.activeInHierarchy) root.RefreshTree();
            return map[original];
        }

        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map, Transform parent)
        {
            var go = new GameObject(source.m_name) { layer = source.layer, hideFlags = source.hideFlags };
            // The clone's root stays inactive until every field is copied, so no message runs on a half-built copy.
            go.m_activeSelf = parent is not null && source.m_activeSelf;
            if (parent is not null) go.m_transform.SetParent(parent, false);
            go.m_transform.localPosition = source.m_transform.localPosition;
            go.m_transform.localRotation = source.m_transform.localRotation;
            go.m_transform.localScale = source.m_transform.localScale;
            map[source] = go;
            map[source.m_transform] = go.m_transform;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                Component copy = go.AddNew(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
                map[c] = copy;
            }
            foreach (Transform child in source.m_transform.m_children) Shell(child.m_go, map, go.m_transform);
            return go;
        }

        internal virtual void AfterClone() { }

        private static bool EngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(object) || t == typeof(ValueType);
        private static bool IsSystem(Type t) => t.Namespace != null && t.Namespace.StartsWith("System");
        private static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
            (t.IsArray ? t.GetArrayRank() == 1 && Serializable(t.GetElementType()) :
             t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? Serializable(t.GetGenericArguments()[0]) :
             t.IsValueType && t.Namespace == "UnityEngine" || t.IsDefined(typeof(SerializableAttribute), false) && !IsSystem(t));

        // Engine types copy all their state; game types copy what the engine serializes (public or [SerializeField]).
        private static void CopyFields(Type type, object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && !EngineBase(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && (t.Assembly == typeof(Object).Assembly ||
                        !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType)))
                        f.SetValue(to, Remap(f.GetValue(from), map, depth));
        }

        private static object Remap(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value is null || value is string) return value;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > 8) return value;
            if (value is Array array)
            {
                if (array.Rank != 1) return value;
                var copy = (Array)array.Clone();
                if (!t.GetElementType().IsPrimitive)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value) list.Add(Remap(item, map, depth + 1));
                return list;
            }
            if (t.IsValueType ? t.Namespace != "Unity.Collections" : t.IsDefined(typeof(SerializableAttribute), false) && !IsSystem(t))
            {
                object copy = t.IsValueType ? value : Activator.CreateInstance(t, true);
                CopyFields(t, value, copy, map, depth + 1);
                return copy;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal Scene m_scene;
        internal Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            m_name = name;
            m_scene = SceneManager.GetActiveScene();
            m_transform = (Transform)AddNew(typeof(Transform));
            Transform.s_roots.Add(m_transform);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => m_destroyed ? throw Missing(this) : m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent is null || m_transform.m_parent.m_go.activeInHierarchy);
        public Scene scene => m_transform.root.m_go.m_scene;
        internal bool Dying => m_dying || m_transform.m_parent is not null && m_transform.m_parent.m_go.Dying;

        public void SetActive(bool value)
        {
            if (m_destroyed) throw Missing(this);
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) RefreshTree();
        }

        // Runs Awake / OnEnable / OnDisable on the behaviours of this object and its children as their state requires.
        internal void RefreshTree()
        {
            foreach (Component c in m_components.ToArray()) (c as Behaviour)?.Refresh();
            foreach (Transform child in m_transform.m_children.ToArray()) if (child.m_go.m_activeSelf) child.m_go.RefreshTree();
        }

        internal Component AddNew(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("AddComponent: type " + type + " is not a component.");
            Component.s_pendingOwner = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Component.s_pendingOwner = null; }
            c.m_go = this;
            m_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) throw Missing(this);
            Component c = AddNew(componentType);
            (c as Behaviour)?.Refresh();
            return c;
        }

        internal override void DestroyNow()
        {
            m_dying = true;
            Disable();
            foreach (Component c in m_components.ToArray()) if (c is not Transform && !c.m_dying) c.DestroyNow();
            foreach (Transform child in m_transform.m_children.ToArray()) if (!child.m_go.m_dying) child.m_go.DestroyNow();
            m_transform.Detach();
            m_transform.MarkDestroyed();
            MarkDestroyed();
        }

        private void Disable()
        {
            foreach (Component c in m_components.ToArray()) (c as Behaviour)?.Stop();
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_go.Disable();
        }

        public Component GetComponent(Type type)
        {
            if (m_destroyed) throw Missing(this);
            foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public bool TryGetComponent(Type type, out Component component) => (component = GetComponent(type)) is not null;
        public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); Collect(results, true, false); }
        public Component[] GetComponents(Type type) => m_components.Where(type.IsInstanceOfType).ToArray();

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component found = GetComponent(type);
            foreach (Transform child in m_transform.m_children)
                if (found is null) found = child.m_go.GetComponentInChildren(type, includeInactive);
            return found;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(list, includeInactive, true); return list.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(result, includeInactive, true); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = m_transform; t is not null; t = t.m_parent)
                if ((includeInactive || t.m_go.activeInHierarchy) && t.m_go.GetComponent(type) is Component c) return c;
            return null;
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        private void Collect<T>(List<T> results, bool includeInactive, bool children)
        {
            if (m_destroyed) throw Missing(this);
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components) if (c is T t) results.Add(t);
            if (children) foreach (Transform child in m_transform.m_children) child.m_go.Collect(results, includeInactive, true);
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_pendingOwner;
        internal GameObject m_go;

        public Component() { m_go = s_pendingOwner; s_pendingOwner = null; }
        public GameObject gameObject => m_destroyed ? throw Missing(this) : m_go;
        public Transform transform => m_destroyed ? throw Missing(this) : m_go.m_transform;

        internal override void DestroyNow()
        {
            if (this is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            m_dying = true;
            Teardown();
            m_go?.m_components.Remove(this);
            MarkDestroyed();
        }
        // What a component does on its way out (messages, leaving engine registries).
        internal virtual void Teardown() { }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true, m_awoken, m_running;

        public bool enabled { get => m_enabled; set { if (m_enabled == value) return; m_enabled = value; Refresh(); } }
        public bool isActiveAndEnabled => m_running;

        // Awake the first time the object is active; OnEnable / OnDisable as "active and enabled" changes.
        internal void Refresh()
        {
            GameObject go = m_go;
            if (go is null || m_dying) return;
            bool active = go.activeInHierarchy && !go.Dying;
            if (active && !m_awoken)
            {
                m_awoken = true;
                Send("Awake");
                if (m_dying) return;
                active = go.activeInHierarchy && !go.Dying;
            }
            bool run = active && m_enabled;
            if (run == m_running) return;
            m_running = run;
            if (run) Send("OnEnable");
            else { if (!active) StopRoutines(); Send("OnDisable"); }
        }

        internal void Stop()
        {
            if (!m_running) return;
            m_running = false;
            StopRoutines();
            Send("OnDisable");
        }

        internal override void Teardown()
        {
            Stop();
            if (m_awoken) Send("OnDestroy");
        }

        internal virtual object Send(string message) => null;
        internal virtual void StopRoutines() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal readonly int m_order;
        internal bool m_started;

        // Kept in update order: [DefaultExecutionOrder] ascending, then creation order.
        public MonoBehaviour()
        {
            m_order = GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            int i = s_all.Count;
            while (i > 0 && s_all[i - 1].m_order > m_order) i--;
            s_all.Insert(i, this);
        }

        internal override void Teardown() { base.Teardown(); s_all.Remove(this); }

        // Unity messages: any visibility, declared on the type or a base, nearest declaration wins.
        internal override object Send(string message)
        {
            Type type = GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        internal void Tick(string message)
        {
            if (!m_running) return;
            if (!m_started)
            {
                m_started = true;
                if (Send("Start") is IEnumerator routine) StartCoroutine(routine);
            }
            if (m_running && message != "Start") Send(message);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            EngineLoop.s_routines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_owner == this) routine.m_done = true; }
        internal override void StopRoutines() { foreach (Coroutine c in EngineLoop.s_routines) if (c.m_owner == this) c.m_done = true; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only constructs the instance in this stub, so no Awake or OnEnable reaches the new
        /// object, unlike Unity, whose CreateInstance sends both.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>();
        // Host side: makes an asset loadable under a path, as if it shipped in a Resources folder.
        public static void Register(string path, Object asset) => s_assets[path] = asset;
        public static Object Load(string path) => Load<Object>(path);
        public static T Load<T>(string path) where T : Object => s_assets.TryGetValue(path, out Object asset) && asset is T t && t ? t : null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.s_live.Where(type.IsInstanceOfType).ToArray();
    }
}
