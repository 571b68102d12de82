// Stand-in for Unity's player loop: Awake on creation, then Start, Update, LateUpdate and coroutines each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        private static readonly List<Component> fresh = new List<Component>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<(float at, Action action)> timers = new List<(float, Action)>();
        private static readonly List<(MonoBehaviour owner, string method, float next, float rate)> repeats = new List<(MonoBehaviour, string, float, float)>();

        internal static void Call(Component c, string method)
        {
            for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { object r = m.Invoke(c, null); if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                return;
            }
        }

        private static readonly List<Component> asleep = new List<Component>();

        // Awake runs once the object is active in the scene, so prefabs kept under an inactive
        // object never wake.
        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour)) return;
            if (!c.gameObject.activeInHierarchy) { asleep.Add(c); return; }
            Call(c, "Awake");
            Call(c, "OnEnable");
            fresh.Add(c);
        }

        internal static void Activated()
        {
            foreach (Component c in asleep.Where(c => !c.destroyed && c.gameObject.activeInHierarchy).ToList())
            {
                asleep.Remove(c);
                Added(c);
            }
        }

        // Runs one frame of the given length.
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            Time.frameCount++;
            RunStarts();
            foreach (var t in timers.Where(t => t.at <= Time.time).ToList()) { timers.Remove(t); t.action(); }
            for (int i = 0; i < repeats.Count; i++)
            {
                var r = repeats[i];
                if (r.owner.destroyed) { repeats.RemoveAt(i--); continue; }
                if (r.next > Time.time) continue;
                repeats[i] = (r.owner, r.method, r.next + r.rate, r.rate);
                Call(r.owner, r.method);
            }
            List<MonoBehaviour> live = Behaviours().ToList();
            // Each Step calls FixedUpdate exactly once, before Update. Unity instead runs
            // FixedUpdate on its own fixed timestep, so it can run zero or several times in a
            // frame, depending on the frame's length.
            foreach (MonoBehaviour b in live) if (!b.destroyed && b.isActiveAndEnabled) Call(b, "FixedUpdate");
            foreach (MonoBehaviour b in live) if (!b.destroyed && b.isActiveAndEnabled) Call(b, "Update");
            foreach (Coroutine co in routines.ToList()) Advance(co);
            foreach (MonoBehaviour b in live) if (!b.destroyed && b.isActiveAndEnabled) Call(b, "LateUpdate");
        }

        // Start for every behaviour created since the last frame.
        public static void RunStarts()
        {
            foreach (Component c in fresh.ToList())
            {
                if (c.destroyed || !c.gameObject.activeInHierarchy) continue;
                fresh.Remove(c);
                Call(c, "Start");
            }
        }

        // Runs frames until the given seconds have passed.
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            double end = Time.timeAsDouble + seconds - deltaTime / 2;
            while (Time.timeAsDouble < end) Step(deltaTime);
        }

        private static IEnumerable<MonoBehaviour> Behaviours()
        {
            return GameObject.All.ToList().SelectMany(g => g.Components).OfType<MonoBehaviour>().Where(b => !fresh.Contains(b));
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { Owner = owner };
            co.Stack.Push(routine);
            routines.Add(co);
            Advance(co);
            return co;
        }

        private static void Advance(Coroutine co)
        {
            if (co.Done || co.Owner.destroyed) { routines.Remove(co); return; }
            if (Time.time < co.WaitUntil) return;
            while (co.Stack.Count > 0)
            {
                IEnumerator top = co.Stack.Peek();
                if (!top.MoveNext()) { co.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { co.WaitUntil = Time.time + w.Seconds; return; }
                if (y is IEnumerator inner) { co.Stack.Push(inner); continue; }
                if (y is Coroutine other) { co.Stack.Push(WaitFor(other)); continue; }
                return;
            }
            co.Done = true;
            routines.Remove(co);
        }

        private static IEnumerator WaitFor(Coroutine other)
        {
            while (!other.Done) yield return null;
        }

        internal static void Stop(Coroutine co) { if (co != null) { co.Done = true; routines.Remove(co); } }
        internal static void After(float delay, Action action) { timers.Add((Time.time + delay, action)); }
        internal static void Repeat(MonoBehaviour owner, string method, float delay, float rate) { repeats.Add((owner, method, Time.time + delay, rate)); }
    }

    public static class Time
    {
        public static double timeAsDouble;
        public static float time { get { return (float)timeAsDouble; } }
        public static float deltaTime = 0.02f;
        public static int frameCount;
    }

    public static class Application
    {
        public static bool isBatchMode;
        public static string version = "stand-in";
    }

    public static class Debug
    {
        public static void Log(object message) { System.Console.WriteLine(message); }
        public static void LogWarning(object message) { System.Console.WriteLine(message); }
        public static void LogError(object message) { System.Console.Error.WriteLine(message); }
        public static void LogException(Exception ex) { System.Console.Error.WriteLine(ex); }
    }
}
