// Stand-in for Unity's player loop: the frame (Start, Update, coroutines), Time, Input and Debug.
// A host program calls Engine.Init on its main thread and then Engine.Frame once per frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly object sync = new object();
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static int mainThread;

        public static void Init() => mainThread = Thread.CurrentThread.ManagedThreadId;

        public static bool OnMainThread => Thread.CurrentThread.ManagedThreadId == mainThread;

        /// <summary>Runs the action on the main loop at the start of the next frame.</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        /// <summary>The root objects of the scene, in creation order.</summary>
        public static List<GameObject> Roots()
        {
            lock (sync) return objects.Where(o => o.transform.parent == null).ToList();
        }

        internal static void Track(GameObject o) { lock (sync) objects.Add(o); }
        internal static void Untrack(GameObject o) { lock (sync) objects.Remove(o); }
        internal static void Register(MonoBehaviour b) { lock (sync) behaviours.Add(b); }

        public static void Frame()
        {
            Time.Advance();
            while (posted.TryDequeue(out Action action)) Guard(action);
            List<MonoBehaviour> live;
            lock (sync)
            {
                behaviours.RemoveAll(b => b.destroyed);
                live = behaviours.ToList();
            }
            foreach (MonoBehaviour b in live.Where(Runs).Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in live.Where(b => b.started && Runs(b))) Call(b, "Update");
            List<Coroutine> running;
            lock (sync)
            {
                routines.RemoveAll(r => r.done);
                running = routines.ToList();
            }
            foreach (Coroutine r in running) r.Step();
            Input.EndFrame();
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Calls a message method (Awake, Start, Update) the way Unity does: by name.</summary>
        internal static void Call(MonoBehaviour b, string message)
        {
            MethodInfo method = null;
            for (Type t = b.GetType(); t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method != null) Guard(() => method.Invoke(b, null));
        }

        /// <summary>Runs an action; an exception is logged as Unity logs it and the game goes on.</summary>
        public static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            lock (sync) routines.Add(c);
            if (OnMainThread) c.Step();
            return c;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingFor;
        private float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        private bool Ready()
        {
            switch (waitingFor)
            {
                case WaitForSeconds _: return Time.time >= resumeAt;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal void Step()
        {
            if (done) return;
            if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (!Ready()) return;
            waitingFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved = false;
                Engine.Guard(() => moved = top.MoveNext());
                if (!moved) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                waitingFor = top.Current;
                if (waitingFor is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            // Unlike Unity, which caps deltaTime at Time.maximumDeltaTime and scales both values
            // by Time.timeScale, this stub reports the raw wall-clock gap since the last frame, so
            // a long pause gives one large deltaTime.
            deltaTime = now - time;
            time = now;
        }
    }

    public enum KeyCode { Escape = 27 }

    /// <summary>Player input. The host points at an object and presses; a press lasts one frame.</summary>
    public static class Input
    {
        public static GameObject pointerTarget;
        private static bool mouseDown, mouseHeld, escapeDown;

        public static void Click(GameObject target)
        {
            pointerTarget = target;
            mouseDown = mouseHeld = true;
        }

        public static void PressEscape() => escapeDown = true;

        /// <summary>
        /// Only button 0 can ever read as pressed in this stub; Unity also reports the right and
        /// middle buttons (1 and 2).
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && mouseHeld;
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseDown;
        /// <summary>
        /// Only Escape is known here, so every other key reads as not pressed, whereas Unity tracks
        /// every key in KeyCode.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => key == KeyCode.Escape && escapeDown;

        internal static void EndFrame()
        {
            if (mouseDown) mouseDown = false;
            else mouseHeld = false;
            escapeDown = false;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Exceptions go to standard output as one text block here, not to Unity's Console and
        /// player log.
        /// </summary>
        public static void LogException(Exception e) => Console.WriteLine($"{e.GetType().FullName}: {e.Message}\n{e.StackTrace}");
    }
}
