// Stand-in for Unity's player loop: the stepped clock, Awake/Start/Update/LateUpdate, coroutines and
// the end-of-frame destroys; also Time, Application, Debug and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        internal static readonly List<Coroutine> Routines = new();
        internal static readonly List<Object> Doomed = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        /// <summary>One frame of the given length: Start, Update, LateUpdate, coroutines, then destroys.</summary>
        public static void Step(float dt)
        {
            // Here deltaTime and time ignore Time.timeScale, unlike Unity, which scales both by
            // it.
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            // This stub calls no FixedUpdate, unlike Unity, which calls it with each physics step.
            Physics.Simulate();
            var live = Object.All<MonoBehaviour>().Where(Running).ToList();
            foreach (var m in live) if (!m.started && Running(m)) { m.started = true; Call(m, "Start"); }
            foreach (var m in live) if (m.started && Running(m)) Call(m, "Update");
            foreach (var m in live) if (m.started && Running(m)) Call(m, "LateUpdate");
            // Coroutines resume here after LateUpdate; Unity resumes those waiting on null or on
            // seconds after Update and before LateUpdate.
            foreach (var c in Routines.ToList()) if (!c.done) c.Step();
            Routines.RemoveAll(c => c.done);
            EndOfFrame();
        }

        static void EndOfFrame()
        {
            while (Doomed.Count > 0)
            {
                var o = Doomed[0];
                Doomed.RemoveAt(0);
                Object.Kill(o);
            }
        }

        static bool Running(MonoBehaviour m) => !m.destroyed && m.enabled && m.gameObject != null && m.gameObject.activeInHierarchy;

        /// <summary>Awake for every behaviour now active in this hierarchy that hasn't had it.</summary>
        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var b in g.GetComponentsInChildren<Behaviour>().ToList())
                if (!b.awoken && !b.destroyed) { b.awoken = true; Call(b, "Awake"); }
        }

        internal static void Call(Component c, string name)
        {
            var type = c.GetType();
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            if (m == null) return;
            try
            {
                if (m.Invoke(c, null) is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        object waiting;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        bool Ready() => waiting switch
        {
            WaitForSeconds w => Time.time >= w.until,
            WaitForSecondsRealtime w => Time.realtimeSinceStartup >= w.until,
            Coroutine c => c.done,
            _ => true,
        };

        internal void Step()
        {
            if (done) return;
            if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (!Ready()) return;
            waiting = null;
            while (stack.Count > 0)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                var current = stack.Peek().Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                if (current is WaitForSeconds w) w.until = Time.time + w.seconds;
                if (current is WaitForSecondsRealtime r) r.until = Time.realtimeSinceStartup + r.seconds;
                waiting = current;
                return;
            }
            done = true;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>Where the game keeps its saves; the host sets it to a folder in the game's folder.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "saves");
        public static bool isQuitting { get; private set; }

        /// <summary>
        /// Here Quit only sets the flag; Unity's Quit ends the player.
        /// </summary>
        public static void Quit() => isQuitting = true;

        internal static void Log(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    public static class Debug
    {
        /// <summary>Where the game's console goes; the host points it at its own screen.</summary>
        public static TextWriter Output { get; set; } = Console.Out;
        public static void Log(object message) { Output.WriteLine(message); Application.Log($"{message}", "", LogType.Log); }
        public static void LogWarning(object message) { Output.WriteLine(message); Application.Log($"{message}", "", LogType.Warning); }
        public static void LogError(object message) { Output.WriteLine(message); Application.Log($"{message}", "", LogType.Error); }
        public static void LogException(Exception e)
        {
            Output.WriteLine($"{e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            Application.Log($"{e.GetType().Name}: {e.Message}", e.StackTrace, LogType.Exception);
        }
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Props", "", "Room", "", "", "Colliders", "", "", "", "", "", "", "", "", "", "", "ScanNode" };
        /// <summary>
        /// Layer names come from a fixed table here rather than from the project's settings.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(names, name) is var i && i >= 0 && name != "" ? i : -1;
    }
}
