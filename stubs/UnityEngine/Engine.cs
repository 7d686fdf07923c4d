// Stand-in for the Unity engine: the engine core (object registry, messages, frame loop,
// coroutines, deferred destroy, main-thread synchronization context). The player drives it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("UnityPlayer")]

namespace UnityEngine
{
    /// <summary>Messages of a MonoBehaviour type, found by name (private and inherited ones included).</summary>
    internal sealed class Messages
    {
        /// <summary>
        /// Only these messages are looked up, so other messages Unity sends, such as FixedUpdate,
        /// OnGUI or OnValidate, are never called in this stub.
        /// </summary>
        public MethodInfo Awake, Start, Update, LateUpdate, OnEnable, OnDisable, OnDestroy,
            OnApplicationFocus, OnApplicationPause, OnApplicationQuit;

        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

        public static Messages For(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake", false), Start = Find(type, "Start", false),
                    Update = Find(type, "Update", false), LateUpdate = Find(type, "LateUpdate", false),
                    OnEnable = Find(type, "OnEnable", false), OnDisable = Find(type, "OnDisable", false),
                    OnDestroy = Find(type, "OnDestroy", false),
                    OnApplicationFocus = Find(type, "OnApplicationFocus", true),
                    OnApplicationPause = Find(type, "OnApplicationPause", true),
                    OnApplicationQuit = Find(type, "OnApplicationQuit", false),
                };
                cache[type] = m;
                return m;
            }
        }

        private static MethodInfo Find(Type type, string name, bool boolArg)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(flags))
                {
                    if (mi.Name != name || mi.IsGenericMethodDefinition) continue;
                    var ps = mi.GetParameters();
                    if (ps.Length == 0 || (boolArg && ps.Length == 1 && ps[0].ParameterType == typeof(bool))) return mi;
                }
            }
            return null;
        }
    }

    /// <summary>Runs continuations posted from the main thread once per frame, as Unity does.</summary>
    internal sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)> queue =
            new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();
        internal readonly int threadId = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state, null));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == threadId) { d(state); return; }
            using (var done = new ManualResetEventSlim(false))
            {
                queue.Enqueue((d, state, done));
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Pump()
        {
            int n = queue.Count;
            while (n-- > 0 && queue.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
                finally { item.Item3?.Set(); }
            }
        }
    }

    internal static class Engine
    {
        internal static readonly List<Transform> RootTransforms = new List<Transform>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<(Object obj, float at)> timedDestroys = new List<(Object, float)>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Action> endOfFrameActions = new List<Action>();
        internal static MainThreadContext Context;
        internal static bool InFrame;
        internal static bool QuitRequested;
        internal static int QuitCode;
        internal static bool Quitting;

        /// <summary>Bumped by every change that can move a rect; geometry caches compare against it.</summary>
        internal static int LayoutVersion;
        internal static void Touch() => LayoutVersion++;

        /// <summary>Installs the main-thread context on the calling thread. Called once by the player.</summary>
        internal static void Init()
        {
            if (Context != null) return;
            Context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.Init();
        }

        // ---------------- hierarchy ----------------

        internal static void AddRoot(GameObject go) => RootTransforms.Add(go.m_Transform);

        internal static List<GameObject> AllGameObjects(bool includeInactive)
        {
            var list = new List<GameObject>();
            foreach (var t in RootTransforms.ToArray()) Walk(t, includeInactive, list);
            return list;
        }

        private static void Walk(Transform t, bool includeInactive, List<GameObject> list)
        {
            if (!includeInactive && !t.m_GameObject.m_ActiveSelf) return;
            list.Add(t.m_GameObject);
            foreach (var c in t.m_Children) Walk(c, includeInactive, list);
        }

        internal static void Reparent(Transform t, Transform p)
        {
            Touch();
            var go = t.m_GameObject;
            bool was = go.activeInHierarchy;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t); else RootTransforms.Remove(t);
            t.m_Parent = p;
            if (p != null) p.m_Children.Add(t); else RootTransforms.Add(t);
            bool now = go.activeInHierarchy;
            if (was != now)
            {
                if (now) BecameActive(t, true); else BecameInactive(t, true);
            }
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go.m_Destroyed || go.m_ActiveSelf == value) return;
            Touch();
            bool was = go.activeInHierarchy;
            go.m_ActiveSelf = value;
            bool now = go.activeInHierarchy;
            if (was == now) return;
            if (now) BecameActive(go.m_Transform, true); else BecameInactive(go.m_Transform, true);
        }

        private static bool IsEnabled(Component c) => !(c is Behaviour b) || b.m_Enabled;

        private static void BecameActive(Transform t, bool root)
        {
            var go = t.m_GameObject;
            if (go.m_Destroyed || (!root && !go.m_ActiveSelf)) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed || !go.activeInHierarchy) continue;
                if (!c.m_Awoken) AwakeComponent(c);
                else if (IsEnabled(c)) EnableComponent(c);
            }
            foreach (var child in t.m_Children.ToArray()) BecameActive(child, false);
        }

        private static void BecameInactive(Transform t, bool root)
        {
            var go = t.m_GameObject;
            if (go.m_Destroyed || (!root && !go.m_ActiveSelf)) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (c.m_Awoken && IsEnabled(c)) DisableComponent(c);
                if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            }
            foreach (var child in t.m_Children.ToArray()) BecameInactive(child, false);
        }

        // ---------------- components ----------------

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (Object.IsNull(go)) throw new MissingReferenceException("The GameObject has been destroyed.");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent: " + type + " is not a component type that can be added");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(go.m_Transform is RectTransform)) ToRectTransform(go);
                return go.m_Transform;
            }
            // Only the first type of each RequireComponent is added here, while Unity adds every
            // type the attribute names; DisallowMultipleComponent is not checked either, which
            // Unity uses to refuse a second component of that type.
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (go.GetComponent(rc.m_Type0) == null) AddComponent(go, rc.m_Type0);

            Touch();
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                mb.m_Messages = Messages.For(type);
                behaviours.Add(mb);
            }
            if (go.activeInHierarchy) AwakeComponent(c);
            return c;
        }

        private static void ToRectTransform(GameObject go)
        {
            var old = go.m_Transform;
            var rt = new RectTransform { m_GameObject = go, m_Awoken = true };
            var p = old.m_Parent;
            var siblings = p != null ? p.m_Children : RootTransforms;
            int idx = siblings.IndexOf(old);
            if (idx >= 0) siblings[idx] = rt;
            rt.m_Parent = p;
            rt.m_Children.AddRange(old.m_Children);
            foreach (var ch in rt.m_Children) ch.m_Parent = rt;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.localPosition = old.m_LocalPosition;
            go.m_Components[go.m_Components.IndexOf(old)] = rt;
            Touch();
            go.m_Transform = rt;
            old.m_Destroyed = true;
        }

        private static void AwakeComponent(Component c)
        {
            c.m_Awoken = true;
            try { c.EngineAwake(); } catch (Exception e) { Debug.LogException(e); }
            if (c is MonoBehaviour mb) Call(mb, mb.m_Messages.Awake);
            if (!c.m_Destroyed && c.m_GameObject.activeInHierarchy && IsEnabled(c)) EnableComponent(c);
        }

        internal static void EnableComponent(Component c)
        {
            try { c.EngineEnable(); } catch (Exception e) { Debug.LogException(e); }
            if (c is MonoBehaviour mb) Call(mb, mb.m_Messages.OnEnable);
        }

        internal static void DisableComponent(Component c)
        {
            try { c.EngineDisable(); } catch (Exception e) { Debug.LogException(e); }
            if (c is MonoBehaviour mb) Call(mb, mb.m_Messages.OnDisable);
        }

        internal static void Call(MonoBehaviour mb, MethodInfo mi, params object[] args)
        {
            if (mi == null) return;
            try
            {
                object r = mi.Invoke(mb, mi.GetParameters().Length == 0 ? null : args);
                if (r is IEnumerator e && mb.isActiveAndEnabled) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---------------- destroy ----------------

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) { timedDestroys.Add((obj, Time.time + t)); return; }
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            destroyQueue.Add(obj);
            if (!InFrame && !(obj is GameObject) && !(obj is Component)) DestroyNow(obj);
        }

        internal static void ProcessDestroys()
        {
            for (int i = timedDestroys.Count - 1; i >= 0; i--)
            {
                if (timedDestroys[i].at <= Time.time)
                {
                    var o = timedDestroys[i].obj;
                    timedDestroys.RemoveAt(i);
                    if (!Object.IsNull(o)) QueueDestroy(o, 0f);
                }
            }
            int guard = 0;
            while (destroyQueue.Count > 0 && guard++ < 100)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            Touch();
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    obj.m_DestroyQueued = false;
                    break;
                case Component c: DestroyComponent(c); break;
                default: obj.m_Destroyed = true; break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            var t = go.m_Transform;
            if (go.activeInHierarchy) BecameInactive(t, true);
            SendDestroy(t);
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t); else RootTransforms.Remove(t);
            t.m_Parent = null;
            MarkDestroyed(t);
        }

        private static void SendDestroy(Transform t)
        {
            foreach (var c in t.m_GameObject.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                if (!c.m_Awoken || c.m_Destroyed) continue;
                try { c.EngineDestroy(); } catch (Exception e) { Debug.LogException(e); }
                if (c is MonoBehaviour m) Call(m, m.m_Messages.OnDestroy);
            }
            foreach (var ch in t.m_Children.ToArray()) SendDestroy(ch);
        }

        private static void MarkDestroyed(Transform t)
        {
            var go = t.m_GameObject;
            go.m_Destroyed = true;
            foreach (var c in go.m_Components) c.m_Destroyed = true;
            foreach (var ch in t.m_Children) MarkDestroyed(ch);
        }

        private static void DestroyComponent(Component c)
        {
            var go = c.m_GameObject;
            if (c.m_Awoken && go.activeInHierarchy && IsEnabled(c)) DisableComponent(c);
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            if (c.m_Awoken)
            {
                try { c.EngineDestroy(); } catch (Exception e) { Debug.LogException(e); }
                if (c is MonoBehaviour m) Call(m, m.m_Messages.OnDestroy);
            }
            go.m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        // ---------------- coroutines ----------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (Object.IsNull(owner) || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" +
                    (Object.IsNull(owner) ? "null" : owner.name) + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            Finish(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines.ToArray())
                if (ReferenceEquals(co.owner, owner)) Finish(co);
        }

        private static void Finish(Coroutine co)
        {
            if (co.done) return;
            co.done = true;
            co.stack.Clear();
            coroutines.Remove(co);
            if (co.waiters != null)
            {
                var w = co.waiters;
                co.waiters = null;
                foreach (var x in w) if (!x.done && ReferenceEquals(x.wait, co)) Step(x);
            }
        }

        private static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = cur;
                co.lastFrame = Time.frameCount;
                if (cur is WaitForSeconds ws) co.resumeAt = Time.time + ws.m_Seconds;
                else if (cur is Coroutine other)
                {
                    if (other.done) continue;
                    (other.waiters ??= new List<Coroutine>()).Add(co);
                }
                return;
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (Object.IsNull(co.owner) || !co.owner.gameObject.activeInHierarchy) { Finish(co); continue; }
                bool ready;
                switch (co.wait)
                {
                    case WaitForEndOfFrame _: ready = endOfFrame; break;
                    case WaitForSeconds _: ready = !endOfFrame && co.lastFrame < Time.frameCount && Time.time >= co.resumeAt; break;
                    case Coroutine other: ready = other.done; break;
                    case AsyncOperation op: ready = !endOfFrame && op.isDone; break;
                    default: ready = !endOfFrame && co.lastFrame < Time.frameCount; break;
                }
                if (ready) Step(co);
            }
        }

        // ---------------- frame loop ----------------

        private static readonly List<MonoBehaviour> startBuffer = new List<MonoBehaviour>();

        /// <summary>One frame: Start, input, Update, posted continuations, coroutines, LateUpdate,
        /// canvas update, end of frame (WaitForEndOfFrame, screenshots), deferred destroys.</summary>
        internal static void RunFrame()
        {
            Init();
            InFrame = true;
            try
            {
                Time.BeginFrame();
                Input.BeginFrame();
                behaviours.RemoveAll(b => b.m_Destroyed);

                // No FixedUpdate or physics step runs in this frame loop, unlike Unity, which
                // steps physics and calls FixedUpdate on its fixed time step.
                for (int pass = 0; pass < 10; pass++)
                {
                    startBuffer.Clear();
                    foreach (var b in behaviours) if (!b.m_Started && b.m_Awoken && b.isActiveAndEnabled) startBuffer.Add(b);
                    if (startBuffer.Count == 0) break;
                    foreach (var b in startBuffer)
                    {
                        if (b.m_Started || !b.isActiveAndEnabled) continue;
                        b.m_Started = true;
                        Call(b, b.m_Messages.Start);
                    }
                }

                EventSystems.PointerInput.Process();

                foreach (var b in behaviours.ToArray())
                {
                    if (b.m_Started && b.m_Messages.Update != null && b.isActiveAndEnabled)
                        Invoke(b, ref b.m_Update, b.m_Messages.Update);
                }
                Context?.Pump();
                RunCoroutines(false);
                foreach (var b in behaviours.ToArray())
                {
                    if (b.m_Started && b.m_Messages.LateUpdate != null && b.isActiveAndEnabled)
                        Invoke(b, ref b.m_LateUpdate, b.m_Messages.LateUpdate);
                }
                AudioSource.AdvanceAll(Time.unscaledDeltaTime);
                UI.CanvasUpdate.Run();
                RunCoroutines(true);
                if (endOfFrameActions.Count > 0)
                {
                    var acts = endOfFrameActions.ToArray();
                    endOfFrameActions.Clear();
                    foreach (var a in acts)
                    {
                        try { a(); } catch (Exception e) { Debug.LogException(e); }
                    }
                }
                ProcessDestroys();
            }
            finally
            {
                InFrame = false;
            }
        }

        private static void Invoke(MonoBehaviour b, ref Action cached, MethodInfo mi)
        {
            if (cached == null)
            {
                if (mi.ReturnType != typeof(void)) { Call(b, mi); return; }
                cached = (Action)Delegate.CreateDelegate(typeof(Action), b, mi);
            }
            try { cached(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Runs outside a frame: pumps posted work and deferred destroys (e.g. after start-up code).</summary>
        internal static void Settle()
        {
            Context?.Pump();
            ProcessDestroys();
        }

        internal static void SendToAll(Func<Messages, MethodInfo> pick, params object[] args)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (b.m_Destroyed || !b.m_Awoken || !b.gameObject.activeInHierarchy) continue;
                Call(b, pick(b.m_Messages), args);
            }
        }

        internal static void RequestQuit(int code)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            QuitCode = code;
        }

        /// <summary>OnApplicationQuit, then every object is destroyed and PlayerPrefs are written.</summary>
        internal static void Shutdown()
        {
            if (Quitting) return;
            Quitting = true;
            SendToAll(m => m.OnApplicationQuit);
            foreach (var t in RootTransforms.ToArray())
                if (!t.m_GameObject.m_Destroyed) DestroyNow(t.m_GameObject);
            try { PlayerPrefs.Save(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
