// Stand-in for the game engine, written from the mod's calls; not the real thing.
// Time, coroutines and the host loop that tests and the example drive by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static double s_time;
        public static float time => (float)s_time;
        public static float deltaTime { get; internal set; }
        /// <summary>Time runs at one speed here, so unscaled time is time.</summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public partial class YieldInstruction { }

    public partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private double _resumeAt;
        private int _lastFrame;
        private Coroutine _waitFor;
        internal bool Done { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; _stack.Push(routine); }

        internal void Stop() => Done = true;

        internal bool Ready => !Done && _lastFrame < Time.frameCount && (_waitFor == null || _waitFor.Done)
                               && Time.s_time >= _resumeAt - 1e-4;

        /// <summary>Runs the routine to its next yield: null = next frame, WaitForSeconds, a nested IEnumerator or Coroutine.</summary>
        internal void Advance()
        {
            _lastFrame = Time.frameCount;
            _waitFor = null;
            while (_stack.Count > 0 && !Done)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { HostLoop.Report(e, $"coroutine of {Owner.GetType().Name}"); Done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: _resumeAt = Time.s_time + w.Seconds; return;
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case Coroutine c: _waitFor = c; return;
                    default: return; // null or anything else: the next frame
                }
            }
            Done = true;
        }
    }

    /// <summary>
    /// The host's frame loop. Step(dt): time advances, delayed Destroy calls fall due, then for every active,
    /// enabled behaviour: Start (once), FixedUpdate (Time.deltaTime = fixedDeltaTime), Update, the coroutines
    /// that are due, LateUpdate, OnGUI; last, the frame's key presses and scroll end.
    /// </summary>
    public static partial class HostLoop
    {
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, double at)> s_destroyLater = new List<(Object, double)>();

        /// <summary>Exceptions thrown by message methods and coroutines: logged and kept, not thrown, so the frame goes on.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.s_time += dt;
            Time.deltaTime = Time.unscaledDeltaTime = dt;

            foreach (var d in s_destroyLater.Where(d => Time.s_time >= d.at - 1e-4).ToList())
            {
                s_destroyLater.Remove(d);
                Object.DestroyImmediate(d.obj);
            }

            foreach (var mb in Running()) if (!mb._started) { mb._started = true; Messages.Send(mb, "Start"); }
            Time.deltaTime = Time.fixedDeltaTime;
            Run("FixedUpdate");
            Time.deltaTime = dt;
            Run("Update");
            foreach (var c in s_coroutines.ToArray())
            {
                if (c.Owner._destroyed || !c.Owner.gameObject.activeInHierarchy) c.Stop();
                else if (c.Ready) c.Advance();
            }
            s_coroutines.RemoveAll(c => c.Done);
            Run("LateUpdate");
            Run("OnGUI");
            Input.EndFrame();
        }

        /// <summary>Runs n steps of dt seconds each.</summary>
        public static void Frames(int n, float dt = 0.02f)
        {
            for (int i = 0; i < n; i++) Step(dt);
        }

        /// <summary>Steps in frames of dt until the given seconds have passed.</summary>
        public static void Seconds(float seconds, float dt = 0.1f) => Frames(Mathf.CeilToInt(seconds / dt - 1e-4f), dt);

        private static List<MonoBehaviour> Running()
            => GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.ComponentList)
                .OfType<MonoBehaviour>().Where(m => m._enabled).ToList();

        private static void Run(string message)
        {
            foreach (var mb in Running())
                if (!mb._destroyed && mb._enabled && mb.gameObject.activeInHierarchy) Messages.Send(mb, message);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (owner._destroyed || !owner.gameObject.activeInHierarchy)
            {
                Report(new InvalidOperationException($"Coroutine couldn't be started because '{owner.name}' is inactive or destroyed."), "StartCoroutine");
                return null;
            }
            var c = new Coroutine(owner, routine);
            s_coroutines.Add(c);
            c.Advance(); // runs at once up to its first yield
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_coroutines)
                if (c.Owner == (object)owner) c.Stop();
        }

        internal static void DestroyLater(Object obj, double at) => s_destroyLater.Add((obj, at));

        internal static void Report(Exception e, string where)
        {
            Exceptions.Add(e);
            System.Console.WriteLine($"[HostLoop] exception in {where}: {e}");
        }
    }
}
