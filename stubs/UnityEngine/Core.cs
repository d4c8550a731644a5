// Stand-in for the Unity engine: MonoBehaviour, coroutines, Invoke timers, Time and the frame step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    /// <summary>
    /// The end time is fixed when the object is built, so a reused instance never waits again,
    /// while Unity counts the seconds from each yield.
    /// </summary>
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float until; public WaitForSeconds(float seconds) { until = Time.time + seconds; } }
    public class WaitForSecondsRealtime : YieldInstruction { internal readonly float until; public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; } }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { internal readonly int order; public DefaultExecutionOrder(int order) { this.order = order; } }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal object waitOn;
        internal int frame;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal bool Ready(bool endOfFrame, bool fixedStep) => waitOn switch
        {
            WaitForEndOfFrame => endOfFrame,
            WaitForFixedUpdate => fixedStep,
            Coroutine c => c.done,
            _ when endOfFrame || fixedStep || Time.frameCount <= frame => false,
            WaitForSeconds w => Time.time >= w.until,
            WaitForSecondsRealtime w => Time.realtimeSinceStartup >= w.until,
            _ => true
        };
        internal void Step()
        {
            while (!done)
            {
                if (owner.destroyed || !owner.gameObject.activeInHierarchy) { done = true; return; }
                var e = stack.Peek(); bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); done = true; return; }
                if (!more) { stack.Pop(); if (stack.Count == 0) done = true; waitOn = null; continue; }
                if (e.Current is IEnumerator inner) { stack.Push(inner); continue; }
                waitOn = e.Current; frame = Time.frameCount;
                if (waitOn is Coroutine c && c.done) continue;
                return;
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new();
        internal readonly List<(string name, float at, float repeat)> invokes = new();
        internal bool started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c); EngineLoop.routines.Add(c); c.Step();
            return c;
        }
        internal void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
        public void Invoke(string methodName, float time) => invokes.Add((methodName, Time.time + time, -1));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.name == methodName);
        internal override void Activate() { base.Activate(); if (!destroyed && !EngineLoop.behaviours.Contains(this)) EngineLoop.behaviours.Add(this); }
        internal override void Deactivate() { base.Deactivate(); if (!gameObject.activeInHierarchy) StopAllCoroutines(); }
        internal override void Dispose() { StopAllCoroutines(); invokes.Clear(); base.Dispose(); EngineLoop.behaviours.Remove(this); }
    }

    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new();
        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, name)] = m;
        }
        internal static void Send(object c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            object r;
            try { r = m.Invoke(c, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); return; }
            if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
        }
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime, fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static int frameCount;
        /// <summary>
        /// Sums the unscaled frame steps given to Frame, while Unity reads the real clock.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> routines = new();
        internal static readonly List<(Object obj, float at)> destroyQueue = new();
        static readonly Dictionary<Type, int> orders = new();
        static float fixedTime;
        static int Order(MonoBehaviour b) { var t = b.GetType(); if (!orders.TryGetValue(t, out var o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0; return o; }
        static MonoBehaviour[] Live() => behaviours.Where(b => !b.destroyed && b.isActiveAndEnabled).OrderBy(Order).ToArray();
        static void Each(string message) { foreach (var b in Live()) if (!b.destroyed && b.isActiveAndEnabled) Messages.Send(b, message); }
        static void Resume(bool endOfFrame, bool fixedStep)
        {
            foreach (var c in routines.ToArray()) if (!c.done && c.Ready(endOfFrame, fixedStep)) c.Step();
            routines.RemoveAll(c => c.done);
            foreach (var b in behaviours.ToArray()) b.routines.RemoveAll(c => c.done);
        }

        public static void Frame(float dt = 1 / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt; Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale; Time.time += Time.deltaTime;
            foreach (var b in Live()) if (!b.started && !b.destroyed && b.isActiveAndEnabled) { b.started = true; Messages.Send(b, "Start"); }
            // Runs as many fixed steps as the elapsed time holds, with no cap, while Unity limits
            // the catch-up by Time.maximumDeltaTime.
            for (fixedTime += Time.deltaTime; fixedTime >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0; fixedTime -= Time.fixedDeltaTime)
            {
                // Time.deltaTime keeps the frame's value inside FixedUpdate here, while Unity
                // returns Time.fixedDeltaTime there.
                Each("FixedUpdate"); Resume(false, true);
            }
            foreach (var b in behaviours.ToArray())
                for (var i = 0; i < b.invokes.Count; i++)
                {
                    var (name, at, repeat) = b.invokes[i];
                    if (at > Time.time || b.destroyed) continue;
                    if (repeat < 0) b.invokes.RemoveAt(i--); else b.invokes[i] = (name, at + Math.Max(repeat, 1e-4f), repeat);
                    if (b.gameObject.activeInHierarchy && Messages.Find(b.GetType(), name) is { } m)
                        try { m.Invoke(b, null); } catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                }
            Each("Update");
            Resume(false, false);
            Each("LateUpdate");
            Each("OnGUI");
            Resume(true, false);
            Input.EndFrame();
            foreach (var d in destroyQueue.ToArray())
                if (d.at <= Time.time) { destroyQueue.Remove(d); if (d.obj) d.obj.DestroyNow(); }
        }
    }
}
