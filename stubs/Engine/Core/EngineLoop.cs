// Stand-in for the Unity engine (its player loop): lifecycle messages, frames, coroutines, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float frameTime = 1f / 60f;
        // Sleep so that frames follow real time at about 60 a second (the Player from the command line).
        public static bool realTime;
        // Set by Application.Quit().
        public static bool quitRequested { get; internal set; }
        // The renderer's part of a frame (after Application.onBeforeRender, before OnGUI).
        internal static Action render;

        internal static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<GameObject> prefabs = new List<GameObject>();
        static readonly List<ScriptableObject> scriptables = new List<ScriptableObject>();
        static readonly List<Component> live = new List<Component>();    // with per-frame messages, in creation order
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<KeyValuePair<Object, double>> doomed = new List<KeyValuePair<Object, double>>();
        static readonly Queue<Event> events = new Queue<Event>();
        static bool in_end_of_frame;
        static double next_real;

        class Invocation { public MonoBehaviour mb; public string method; public double due; public bool done; }

        public static void RunFrame()
        {
            if (realTime)
            {
                double now = Time.clock.Elapsed.TotalSeconds;
                if (next_real > now)
                    Thread.Sleep((int)((next_real - now) * 1000));
                next_real = Math.Max(next_real, now) + frameTime;
            }
            Time.BeginFrame(frameTime);
            RunStarts();
            while (Time.fixed_next <= Time.time_d + 1e-9)
            {
                Time.fixed_time = Time.fixed_next;
                Time.in_fixed = true;
                ForLive("FixedUpdate");
                Time.in_fixed = false;
                Time.fixed_next += Time.fixedDeltaTime;
            }
            RunStarts();
            ForLive("Update");
            RunInvokes();
            RunCoroutines(false);
            RunStarts();
            ForLive("LateUpdate");
            Application.BeforeRender();
            if (render != null)
                Guard(render);
            // OnGUI is sent once per queued event, and not at all on a frame with no queued
            // events, unlike Unity, which also calls OnGUI for its layout and repaint events every
            // frame.
            int n = events.Count;
            for (int k = 0; k < n; k++)
            {
                Event.current = events.Dequeue();
                for (int i = 0, m = live.Count; i < m; i++)
                    if (live[i].enabled_sent)
                        Send(live[i], "OnGUI");
            }
            Event.current = null;
            RunCoroutines(true);
            // Objects due for Destroy are destroyed only here, after rendering, OnGUI and the
            // end-of-frame coroutines, whereas Unity destroys them after the current Update loop
            // and always before rendering.
            var due = new List<Object>();
            doomed.RemoveAll(d => d.Value <= Time.time_d + 1e-6 && Add(due, d.Key));
            foreach (var obj in due)
                DestroyNow(obj);
            live.RemoveAll(c => c.destroyed);
            coroutines.RemoveAll(co => co.done);
            invokes.RemoveAll(inv => inv.done);
        }

        static bool Add(List<Object> list, Object o) { list.Add(o); return true; }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !quitRequested; i++)
                RunFrame();
        }

        // Queues an input event for the next frame's OnGUI.
        public static void QueueEvent(Event e) => events.Enqueue(e);

        // OnApplicationQuit to all, then everything is destroyed as at the engine's shutdown.
        public static void Quit()
        {
            foreach (var c in live.ToArray())
                if (c.awoken && !c.destroyed && c.go.activeInHierarchy)
                    Send(c, "OnApplicationQuit");
            DestroyAll();
        }

        // Destroys everything, for a fresh in-process run; the time runs on, as the program's static
        // fields keep times from the earlier runs.
        public static void Reset()
        {
            DestroyAll();
            live.Clear();
            coroutines.Clear();
            invokes.Clear();
            doomed.Clear();
            events.Clear();
            Event.current = null;
            Application.Reset();
            Time.Reset();
            quitRequested = false;
            next_real = 0;
        }

        static void DestroyAll()
        {
            foreach (var g in roots.ToArray())
                DestroyNow(g);
            foreach (var g in prefabs.ToArray())
                DestroyNow(g);
            foreach (var so in scriptables.ToArray())
                DestroyNow(so);
        }

        // Makes a GameObject a prefab: outside the scene, never active there; Instantiate gives active copies in the scene.
        public static GameObject MakePrefab(GameObject go)
        {
            bool was = go.activeInHierarchy;
            go.transform.SetParent(null, false);
            roots.Remove(go);
            go.is_asset = true;
            prefabs.Add(go);
            ActiveChanged(go, was);
            return go;
        }

        static void Guard(Action a)
        {
            foreach (Action d in a.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void ForLive(string message)
        {
            for (int i = 0, n = live.Count; i < n; i++)
            {
                var c = live[i];
                if (c.enabled_sent && c.started && !c.destroyed)
                    Send(c, message);
            }
        }

        static void RunStarts()
        {
            for (int i = 0; i < live.Count; i++)
            {
                var c = live[i];
                if (c.enabled_sent && !c.started && !c.destroyed)
                {
                    c.started = true;
                    Send(c, "Start");
                }
            }
        }

        /* ---- messages ---- */

        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> message_cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly string[] frame_messages = { "Start", "Update", "LateUpdate", "FixedUpdate", "OnGUI", "OnApplicationQuit" };

        // A method of this name on the type or its bases (private too), with no parameter, or one if 'one_arg'.
        static MethodInfo FindMessage(Type type, string name, bool one_arg)
        {
            if (!message_cache.TryGetValue(type, out var methods))
                message_cache[type] = methods = new Dictionary<string, MethodInfo>();
            string key = one_arg ? "1" + name : name;
            if (methods.TryGetValue(key, out var found))
                return found;
            for (var t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && (m.GetParameters().Length == 0 || one_arg && m.GetParameters().Length == 1))
                    {
                        found = m;
                        if (m.GetParameters().Length == 0)
                            break;
                    }
            methods[key] = found;
            return found;
        }

        static bool Invoke(object target, MethodInfo m, object[] args)
        {
            try
            {
                var r = m.Invoke(target, args);
                if (r is IEnumerator e && target is MonoBehaviour mb)
                    StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        static bool Send(object target, string message)
        {
            var m = FindMessage(target.GetType(), message, false);
            return m != null && Invoke(target, m, null);
        }

        internal static bool SendMessage(Component c, string message, object value)
        {
            var m = FindMessage(c.GetType(), message, true);
            return m != null && Invoke(c, m, m.GetParameters().Length == 1 ? new[] { value } : null);
        }

        /* ---- lifecycle ---- */

        internal static Component AddComponent(GameObject g, Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return type == typeof(RectTransform) && !(g.transform is RectTransform) ? ToRectTransform(g) : g.transform;
            // [RequireComponent]: the component types its public fields (m_Type0...) name are added first.
            foreach (var attr in type.GetCustomAttributes(true))
                if (attr.GetType().Name == "RequireComponent")
                    foreach (var f in attr.GetType().GetFields())
                        if (f.GetValue(attr) is Type req && g.GetComponent(req) == null)
                            AddComponent(g, req);
            var c = (Component)Create(type);
            c.go = g;
            g.components.Add(c);
            Register(c);
            if (g.activeInHierarchy)
                Awaken(c);
            return c;
        }

        static void Register(Component c)
        {
            foreach (var m in frame_messages)
                if (FindMessage(c.GetType(), m, false) != null)
                {
                    live.Add(c);
                    return;
                }
        }

        static RectTransform ToRectTransform(GameObject g)
        {
            var old = g.transform;
            var rt = new RectTransform { go = g, parent_tr = old.parent_tr, local_rotation = old.local_rotation, local_scale = old.local_scale };
            if (old.parent_tr != null)
                old.parent_tr.children[old.parent_tr.children.IndexOf(old)] = rt;
            foreach (var ch in old.children)
            {
                ch.parent_tr = rt;
                rt.children.Add(ch);
            }
            rt.LocalPosition = old.local_position;
            g.components[0] = rt;
            old.destroyed = true;
            return rt;
        }

        internal static void AddScriptable(ScriptableObject so)
        {
            scriptables.Add(so);
            Send(so, "Awake");
            Send(so, "OnEnable");
        }

        static bool IsEnabled(Component c) => !(c is Behaviour b) || b.enabled;

        static void Awaken(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (!c.destroyed && c.go.activeInHierarchy && IsEnabled(c))
                Enable(c);
        }

        internal static void Enable(Component c)
        {
            if (c.enabled_sent)
                return;
            c.enabled_sent = true;
            Send(c, "OnEnable");
        }

        internal static void Disable(Component c)
        {
            if (!c.enabled_sent)
                return;
            c.enabled_sent = false;
            Send(c, "OnDisable");
        }

        internal static void ActiveChanged(GameObject g, bool was)
        {
            bool now = g.activeInHierarchy;
            if (was == now)
                return;
            if (now)
                Activate(g);
            else
                Deactivate(g);
        }

        static void Activate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
                if (!c.destroyed && g.activeInHierarchy)
                    Awaken(c);
            foreach (var ch in g.transform.children.ToArray())
                if (ch.go.active_self && g.activeInHierarchy)
                    Activate(ch.go);
        }

        static void Deactivate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
            {
                Disable(c);
                if (c is MonoBehaviour mb)
                    StopCoroutines(mb, null);
            }
            foreach (var ch in g.transform.children.ToArray())
                if (ch.go.active_self)
                    Deactivate(ch.go);
        }

        /* ---- destroy ---- */

        internal static void DestroyLater(Object obj, float t)
        {
            if (!(obj is null) && !obj.destroyed)
                doomed.Add(new KeyValuePair<Object, double>(obj, Time.time_d + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed)
                return;
            switch (obj)
            {
                case GameObject g:
                    if (g.activeInHierarchy)
                        Deactivate(g);
                    DestroyTree(g);
                    var p = g.transform.parent_tr;
                    if (p != null)
                        p.children.Remove(g.transform);
                    roots.Remove(g);
                    prefabs.Remove(g);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    Disable(c);
                    if (c.awoken)
                        Send(c, "OnDestroy");
                    Finish(c);
                    c.go.components.Remove(c);
                    break;
                case ScriptableObject so:
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    so.destroyed = true;
                    scriptables.Remove(so);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject g)
        {
            foreach (var c in g.components.ToArray())
                if (c.awoken && !c.destroyed)
                    Send(c, "OnDestroy");
            foreach (var ch in g.transform.children.ToArray())
                DestroyTree(ch.go);
            foreach (var c in g.components)
                Finish(c);
            g.destroyed = true;
        }

        static void Finish(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, null);
                CancelInvoke(mb, null);
            }
        }

        /* ---- coroutines and Invoke ---- */

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (!mb.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = mb, routine = routine };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        // Runs the routine until its next wait; a yielded IEnumerator runs nested, a yielded Coroutine is waited for.
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (co.done)
                    return;
                if (!more)
                {
                    co.stack.Pop();
                    co.done = co.stack.Count == 0;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other)
                {
                    if (other.done)
                        continue;
                    co.wait = Coroutine.Wait.Other;
                    co.other = other;
                }
                else if (y is WaitForSeconds w)
                {
                    co.wait = Coroutine.Wait.Seconds;
                    co.until = Time.time_d + w.seconds;
                }
                else
                    co.wait = y is WaitForEndOfFrame ? Coroutine.Wait.EndOfFrame : Coroutine.Wait.NextFrame;
                co.set_frame = Time.frameCount;
                co.set_at_end = in_end_of_frame;
                return;
            }
        }

        static void RunCoroutines(bool end_of_frame)
        {
            in_end_of_frame = end_of_frame;
            for (int i = 0, n = coroutines.Count; i < n; i++)
            {
                var co = coroutines[i];
                if (co.done)
                    continue;
                bool ready = end_of_frame
                    ? co.wait == Coroutine.Wait.EndOfFrame && (co.set_frame < Time.frameCount || !co.set_at_end)
                    : co.wait != Coroutine.Wait.EndOfFrame && co.set_frame < Time.frameCount
                      && (co.wait != Coroutine.Wait.Seconds || Time.time_d >= co.until - 1e-6)
                      && (co.wait != Coroutine.Wait.Other || co.other.done);
                if (ready)
                    Step(co);
            }
            in_end_of_frame = false;
        }

        // Stops the routine given, or all of the behaviour's if null.
        internal static void StopCoroutines(MonoBehaviour mb, IEnumerator routine)
        {
            foreach (var co in coroutines)
                if (co.owner == mb && (routine == null || co.routine == routine))
                    co.done = true;
        }

        internal static void Invoke(MonoBehaviour mb, string method, float time) =>
            invokes.Add(new Invocation { mb = mb, method = method, due = Time.time_d + time });

        internal static void CancelInvoke(MonoBehaviour mb, string method)
        {
            foreach (var inv in invokes)
                if (inv.mb == mb && (method == null || inv.method == method))
                    inv.done = true;
        }

        static void RunInvokes()
        {
            for (int i = 0, n = invokes.Count; i < n; i++)
            {
                var inv = invokes[i];
                if (inv.done || inv.due > Time.time_d + 1e-6)
                    continue;
                inv.done = true;
                if (!SendMessage(inv.mb, inv.method, null))
                    Debug.LogError("Trying to Invoke method: " + inv.mb.GetType().Name + "." + inv.method + " couldn't be called.");
            }
        }

        /* ---- find ---- */

        // Depth-first over the scene (prefabs excluded), plus the ScriptableObjects.
        internal static List<Object> FindObjects(Type type, bool includeInactive, bool first)
        {
            var result = new List<Object>();
            var stack = new Stack<Transform>();
            for (int i = roots.Count - 1; i >= 0; i--)
                stack.Push(roots[i].transform);
            while (stack.Count > 0 && !(first && result.Count > 0))
            {
                var tr = stack.Pop();
                var g = tr.go;
                if (g.destroyed || !includeInactive && !g.activeInHierarchy)
                    continue;
                if (type.IsInstanceOfType(g))
                    result.Add(g);
                foreach (var c in g.components)
                    if (!c.destroyed && type.IsInstanceOfType(c))
                        result.Add(c);
                for (int i = tr.children.Count - 1; i >= 0; i--)
                    stack.Push(tr.children[i]);
            }
            foreach (var so in scriptables)
                if (type.IsInstanceOfType(so))
                    result.Add(so);
            return result;
        }

        /* ---- instantiate ---- */

        static object Create(Type t)
        {
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(t);
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion rotation)
        {
            if (original is null || original.destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (Object)Create(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so)
                    AddScriptable(so);
                return copy;
            }
            var src = original as GameObject ?? ((Component)original).go;
            var root = CloneTree(src, map, true);
            foreach (var kv in map)
                if (kv.Key is Component sc && !(sc is Transform))
                {
                    CopyFields(sc, kv.Value, map, 0);
                    if (sc is Behaviour sb)
                        ((Behaviour)kv.Value).is_enabled = sb.is_enabled;
                }
            root.name = src.name + "(Clone)";
            var tr = root.transform;
            var st = src.transform;
            if (position.HasValue)
            {
                tr.local_rotation = rotation;
                tr.LocalPosition = position.Value;
                tr.SetParent(parent, true);
            }
            else if (parent == null || worldStays)
            {
                tr.local_rotation = st.rotation;
                tr.local_scale = st.lossyScale;
                tr.LocalPosition = st.position;
                tr.SetParent(parent, true);
            }
            else
                tr.SetParent(parent, false);
            root.SetActive(src.active_self);
            return map[original];
        }

        // The copy is built inactive with its components constructed; their fields are copied afterwards.
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, bool is_root)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            g.active_self = !is_root && src.active_self;
            if (src.transform is RectTransform)
                g.components[0] = new RectTransform { go = g };
            g.transform.CopyFrom(src.transform);
            map[src] = g;
            map[src.transform] = g.transform;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed)
                    continue;
                var nc = (Component)Create(c.GetType());
                nc.go = g;
                g.components.Add(nc);
                Register(nc);
                map[c] = nc;
            }
            foreach (var ch in src.transform.children)
                CloneTree(ch.go, map, false).transform.SetParent(g.transform, false);
            return g;
        }

        /* Field copy: every field, as a memberwise copy, but what the engine would not share between the
         * original and its copy is not shared: references into the cloned tree point to the copies, arrays and
         * List<> are copied, [Serializable] classes are copied; delegates, UnityEvents and other objects
         * (dictionaries, caches...) keep the copy's own freshly constructed value. */
        static readonly object Keep = new object();
        static readonly Dictionary<Type, List<FieldInfo>> field_cache = new Dictionary<Type, List<FieldInfo>>();

        static List<FieldInfo> Fields(Type type)
        {
            if (field_cache.TryGetValue(type, out var list))
                return list;
            list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized)
                        list.Add(f);
            return field_cache[type] = list;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = CopyValue(f.GetValue(src), map, depth);
                if (v != Keep)
                    f.SetValue(dst, v);
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string || v.GetType().IsValueType)
                return v;
            if (v is Object o)
                return map.TryGetValue(o, out var m) ? m : o;
            if (v is Delegate || v is Events.UnityEventBase || depth > 8)
                return Keep;
            var t = v.GetType();
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                var et = t.GetElementType();
                if (a.Rank == 1 && !et.IsValueType && et != typeof(string))
                    for (int i = 0; i < a.Length; i++)
                    {
                        var e = CopyValue(a.GetValue(i), map, depth + 1);
                        if (e != Keep)
                            na.SetValue(e, i);
                    }
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v)
                {
                    var ne = CopyValue(e, map, depth + 1);
                    nl.Add(ne == Keep ? e : ne);
                }
                return nl;
            }
            if (t.IsSerializable && !(t.Namespace ?? "").StartsWith("System"))
            {
                var n = Create(t);
                CopyFields(v, n, map, depth + 1);
                return n;
            }
            return Keep;
        }
    }
}
