// Stand-in for the Unity engine (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject): the object model.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public class Object
    {
        static int next_id;
        readonly int instance_id = System.Threading.Interlocked.Increment(ref next_id);
        internal bool destroyed;
        string object_name = "";

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => this is Component c ? c.gameObject.object_name : object_name;
            set { if (this is Component c) c.gameObject.object_name = value; else object_name = value ?? ""; }
        }

        public override int GetHashCode() => instance_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity's "fake null": a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (a is null || b is null)
                return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static Object Instantiate(Object original) => EngineLoop.Clone(original, null, false, null, default);
        public static Object Instantiate(Object original, Transform parent) => EngineLoop.Clone(original, parent, false, null, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => EngineLoop.Clone(original, parent, instantiateInWorldSpace, null, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => EngineLoop.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => EngineLoop.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        public static void Destroy(Object obj, float t = 0f) => EngineLoop.DestroyLater(obj, t);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so an asset is destroyed like any other
        /// object, unlike Unity, which refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => EngineLoop.DestroyNow(obj);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type, bool includeInactive = false)
        {
            var all = EngineLoop.FindObjects(type, includeInactive, true);
            return all.Count > 0 ? all[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => EngineLoop.FindObjects(typeof(T), includeInactive, false).ConvertAll(o => (T)o).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive = false) => EngineLoop.FindObjects(type, includeInactive, false).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active_self = true;
        internal bool is_asset;    // a prefab: outside the scene, never active in the hierarchy

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var tr = new Transform();
            tr.go = this;
            this.components.Add(tr);
            EngineLoop.roots.Add(this);
            foreach (var t in components)
                AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active_self;
        public bool activeInHierarchy
        {
            get
            {
                var p = transform.parent_tr;
                return active_self && (p == null ? !is_asset : p.go.activeInHierarchy);
            }
        }
        // Component queries on a prefab look at its own active flags, as on an asset in the engine.
        internal bool activeForQueries => active_self && (transform.parent_tr == null || transform.parent_tr.go.activeForQueries);

        public void SetActive(bool value)
        {
            if (active_self == value)
                return;
            bool was = activeInHierarchy;
            active_self = value;
            EngineLoop.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => EngineLoop.AddComponent(this, type);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed)
                    return c;
            return null;
        }
        public T[] GetComponents<T>() => FindIn<T>(false, false, false).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(FindIn<T>(false, false, false)); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = FindIn<T>(includeInactive, true, true);
            return l.Count > 0 ? l[0] : default;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var l = FindIn<Component>(includeInactive, true, true, type);
            return l.Count > 0 ? l[0] : null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => FindIn<T>(includeInactive, false, true).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(FindIn<T>(includeInactive, false, true)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var tr = transform; tr != null; tr = tr.parent_tr)
                if (includeInactive || tr.go.activeForQueries)
                    foreach (var c in tr.go.components)
                        if (c is T t && !c.destroyed)
                            return t;
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var tr = transform; tr != null; tr = tr.parent_tr)
                if (includeInactive || tr.go.activeForQueries)
                    foreach (var c in tr.go.components)
                        if (c is T t && !c.destroyed)
                            l.Add(t);
            return l.ToArray();
        }

        // Depth-first search of this object (and its children if 'deep'), as the engine does.
        List<T> FindIn<T>(bool includeInactive, bool first, bool deep, Type type = null)
        {
            var result = new List<T>();
            var stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0)
            {
                var tr = stack.Pop();
                if (deep && !includeInactive && !tr.go.activeForQueries)
                    continue;
                foreach (var c in tr.go.components)
                    if (!c.destroyed && c is T t && (type == null || type.IsInstanceOfType(c)))
                    {
                        result.Add(t);
                        if (first)
                            return result;
                    }
                if (deep)
                    for (int i = tr.children.Count - 1; i >= 0; i--)
                        stack.Push(tr.children[i]);
            }
            return result;
        }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool any = false;
            foreach (var c in components.ToArray())
                any |= EngineLoop.SendMessage(c, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // Path "a/b/c" (or a name) among the active objects; a leading '/' means from a root only.
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/");
            var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            var stack = new Stack<Transform>();
            for (int i = EngineLoop.roots.Count - 1; i >= 0; i--)
                if (!EngineLoop.roots[i].destroyed)
                    stack.Push(EngineLoop.roots[i].transform);
            while (stack.Count > 0)
            {
                var tr = stack.Pop();
                if (!tr.go.activeInHierarchy)
                    continue;
                if (tr.go.name == parts[0])
                {
                    var found = parts.Length == 1 ? tr : tr.Find(parts[1]);
                    if (found != null && found.go.activeInHierarchy)
                        return found.go;
                }
                if (!rooted)
                    for (int i = tr.children.Count - 1; i >= 0; i--)
                        stack.Push(tr.children[i]);
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, enabled_sent, started;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public string tag { get => go.tag; set => go.tag = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            go.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool is_enabled = true;

        public bool enabled
        {
            get => is_enabled;
            set
            {
                if (is_enabled == value)
                    return;
                is_enabled = value;
                if (awoken && !destroyed && go.activeInHierarchy)
                {
                    if (value)
                        EngineLoop.Enable(this);
                    else
                        EngineLoop.Disable(this);
                }
            }
        }
        public bool isActiveAndEnabled => enabled_sent;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { if (routine != null) EngineLoop.StopCoroutines(this, routine); }
        public void Invoke(string methodName, float time) => EngineLoop.Invoke(this, methodName, time);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            EngineLoop.AddScriptable(so);
            return so;
        }
    }
}
