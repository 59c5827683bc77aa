// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (life cycle, Invoke, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }

        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }

        internal virtual void OnGameObjectActivated() { }
        internal virtual void OnGameObjectDeactivated() { }

        internal virtual void DestroyComponent()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            m_gameObject?.RemoveComponent(this);
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_gameObject.GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_gameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t) => m_gameObject.GetComponentsInChildren(t, false);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => m_gameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_gameObject.GetComponentInParent(t, false);
        public Component GetComponentInParent(Type t, bool includeInactive) => m_gameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInParent(includeInactive, results);
        public Component[] GetComponentsInParent(Type t) => m_gameObject.GetComponentsInParent(t, false);
        public Component[] GetComponentsInParent(Type t, bool includeInactive) => m_gameObject.GetComponentsInParent(t, includeInactive);
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);
        public void SendMessage(string methodName) => m_gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_gameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_gameObject.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                OnEnabledChanged();
            }
        }
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal virtual void OnEnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit, Count }

        static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        static int s_dead;
        static readonly Dictionary<Type, MethodInfo[]> s_messages = new Dictionary<Type, MethodInfo[]>();

        bool m_awoken, m_started, m_enabledState;
        internal bool Started => m_started;
        internal bool CanRun => !m_destroyed && m_enabledState;

        // The sorted live behaviours that a frame runs, kept until one is added or destroyed.
        static List<MonoBehaviour> s_snapshot;
        MethodInfo[] m_messages;

        internal static void Register(MonoBehaviour mb) { lock (s_all) { s_all.Add(mb); s_snapshot = null; } }
        internal static List<MonoBehaviour> Snapshot()
        {
            lock (s_all)
            {
                if (s_snapshot != null) return s_snapshot;
                if (s_dead > 64 && s_dead > s_all.Count / 4) { s_all.RemoveAll(b => b.m_destroyed); s_dead = 0; }
                return s_snapshot = s_all.Where(b => !b.m_destroyed).OrderBy(b => ExecutionOrder(b.GetType())).ToList();
            }
        }

        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        // [DefaultExecutionOrder] sorts the behaviours a frame runs (stable: equal orders keep their creation order).
        static int ExecutionOrder(Type type)
        {
            if (s_order.TryGetValue(type, out int o)) return o;
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            o = a?.order ?? 0;
            s_order[type] = o;
            return o;
        }

        static MethodInfo[] MessagesOf(Type type)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue(type, out var arr)) return arr;
                arr = new MethodInfo[(int)Msg.Count];
                for (int i = 0; i < arr.Length; i++) arr[i] = FindMethod(type, ((Msg)i).ToString(), Type.EmptyTypes);
                s_messages[type] = arr;
                return arr;
            }
        }

        internal static MethodInfo FindMethod(Type type, string name, Type[] args)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (m != null) return m;
            }
            return null;
        }

        internal object CallMessage(Msg msg)
        {
            var m = (m_messages ??= MessagesOf(GetType()))[(int)msg];
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
            catch (Exception e) { Debug.LogException(e, this); }
            return null;
        }

        internal void CallByName(string methodName, object value)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName) continue;
                    var ps = m.GetParameters();
                    try
                    {
                        object r;
                        if (ps.Length == 0) r = m.Invoke(this, null);
                        else if (ps.Length == 1) r = m.Invoke(this, new[] { value });
                        else continue;
                        if (r is IEnumerator e) StartCoroutine(e);
                    }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
                    return;
                }
            }
        }

        internal override void OnGameObjectActivated()
        {
            if (m_destroyed) return;
            if (!m_awoken)
            {
                m_awoken = true;
                CallMessage(Msg.Awake);
                if (m_destroyed || !m_gameObject.activeInHierarchy) return;
            }
            if (m_enabled && !m_enabledState)
            {
                m_enabledState = true;
                CallMessage(Msg.OnEnable);
            }
        }

        internal override void OnGameObjectDeactivated()
        {
            StopAllCoroutines();
            if (m_enabledState)
            {
                m_enabledState = false;
                CallMessage(Msg.OnDisable);
            }
        }

        internal override void OnEnabledChanged()
        {
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy || !m_awoken) return;
            if (m_enabled && !m_enabledState) { m_enabledState = true; CallMessage(Msg.OnEnable); }
            else if (!m_enabled && m_enabledState) { m_enabledState = false; CallMessage(Msg.OnDisable); }
        }

        internal void RunStartIfPending()
        {
            if (m_started || !CanRun) return;
            m_started = true;
            var r = CallMessage(Msg.Start);
            if (r is IEnumerator e) StartCoroutine(e);
        }

        internal void BeforeDestroyDisable()
        {
            if (m_destroyed) return;
            if (m_enabledState) { m_enabledState = false; CallMessage(Msg.OnDisable); }
        }

        internal void BeforeDestroyMessage()
        {
            if (m_destroyed) return;
            m_coroutines.Clear();
            m_invokes.Clear();
            if (m_awoken) CallMessage(Msg.OnDestroy);
            lock (s_all) { s_dead++; s_snapshot = null; }
        }

        internal override void DestroyComponent()
        {
            if (m_destroyed) return;
            BeforeDestroyDisable();
            BeforeDestroyMessage();
            base.DestroyComponent();
        }

        internal static void BroadcastApplicationQuit()
        {
            foreach (var b in Snapshot()) if (b.m_awoken) b.CallMessage(Msg.OnApplicationQuit);
        }

        // ---- Invoke ----
        sealed class InvokeTimer { public string name; public float due; public float repeat; }
        readonly List<InvokeTimer> m_invokes = new List<InvokeTimer>();

        public void Invoke(string methodName, float time) => m_invokes.Add(new InvokeTimer { name = methodName, due = Time.time + time, repeat = -1f });
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.name == methodName);
        public bool IsInvoking() => m_invokes.Count > 0;
        public bool IsInvoking(string methodName) => m_invokes.Any(i => i.name == methodName);

        internal void RunInvokes()
        {
            if (m_invokes.Count == 0 || m_destroyed || !m_gameObject.activeInHierarchy) return;
            float now = Time.time;
            foreach (var inv in m_invokes.ToArray())
            {
                if (m_destroyed) return;
                if (inv.due > now || !m_invokes.Contains(inv)) continue;
                if (inv.repeat > 0f) inv.due += inv.repeat; else m_invokes.Remove(inv);
                CallByName(inv.name, null);
            }
        }

        // ---- coroutines ----
        readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(routine, this);
            m_coroutines.Add(co);
            co.Step(false);
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = FindMethod(GetType(), methodName, value == null ? Type.EmptyTypes : new[] { value.GetType() }) ?? FindMethod(GetType(), methodName, Type.EmptyTypes);
            if (m == null) return null;
            var e = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }) as IEnumerator;
            return e == null ? null : StartCoroutine(e);
        }
        public void StopAllCoroutines()
        {
            foreach (var c in m_coroutines) c.Stop();
            m_coroutines.Clear();
        }

        internal void StepCoroutines(bool endOfFrame)
        {
            if (m_coroutines.Count == 0 || m_destroyed) return;
            foreach (var c in m_coroutines.ToArray())
            {
                if (m_destroyed) return;
                if (c.Done) { m_coroutines.Remove(c); continue; }
                c.Step(endOfFrame);
                if (c.Done) m_coroutines.Remove(c);
            }
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator Routine;
        readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object m_wait;
        float m_waitUntil;
        int m_frameStarted;
        internal bool Done;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            Routine = routine;
            m_owner = owner;
            m_stack.Push(routine);
            m_frameStarted = -1;
        }

        internal void Stop() { Done = true; m_stack.Clear(); }

        bool Waiting(bool endOfFrame)
        {
            switch (m_wait)
            {
                case null: return false;
                case WaitForEndOfFrame _: return !endOfFrame;
                case WaitForSeconds _: return Time.time < m_waitUntil;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartup < m_waitUntil;
                case CustomYieldInstruction cy: return cy.keepWaiting;
                case Coroutine co: return !co.Done;
                case AsyncOperation op: return !op.isDone;
                default: return false;
            }
        }

        internal void Step(bool endOfFrame)
        {
            if (Done) return;
            bool first = m_frameStarted < 0;
            if (first) m_frameStarted = Time.frameCount;
            else if (m_wait is WaitForEndOfFrame) { if (!endOfFrame) return; }
            else
            {
                if (endOfFrame || m_lastStepFrame == Time.frameCount) return;
                if (Waiting(endOfFrame)) return;
            }
            m_lastStepFrame = Time.frameCount;
            m_wait = null;
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, m_owner); Stop(); return; }
                if (Done) return;
                if (!moved) { m_stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = cur;
                if (cur is WaitForSeconds ws) m_waitUntil = Time.time + ws.m_Seconds;
                else if (cur is WaitForSecondsRealtime wr) m_waitUntil = Time.realtimeSinceStartup + wr.waitTime;
                return;
            }
            Done = true;
        }
        int m_lastStepFrame = -1;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float m_until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                bool w = Time.realtimeSinceStartup < m_until;
                if (!w) m_until = -1f;
                return w;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
    }
}
