// Stand-in for the Unity engine (no Unity on this machine): time, the frame pump and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();

        // Real elapsed time, not tied to Step.
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
    }

    // The host's side of the engine: it calls Step once a frame and Quit at the end.
    public static class EngineHost
    {
        static Action _uiTick;
        static bool _uiTickLooked;

        // Set by Application.Quit; the host should then call Quit() and stop.
        public static bool QuitRequested { get; set; }

        // Exceptions caught from scripts (and logged), as Unity keeps running after them.
        public static int ExceptionCount { get; internal set; }
        public static Exception LastException { get; internal set; }

        /// <summary>
        /// The frame time comes from the caller rather than being measured, so a host can run
        /// frames faster or slower than real time. A negative value counts as zero.
        /// </summary>
        public static void Step(float deltaTime)
        {
            if (deltaTime < 0f) deltaTime = 0f;
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;

            var live = LiveBehaviours();
            foreach (var mb in live)
            {
                if (mb._started || !mb.isActiveAndEnabled) continue;
                mb._started = true;
                Messages.Send(mb, "Start");
            }
            // No FixedUpdate is sent, unlike Unity's loop.
            foreach (var mb in live)
                if (mb._started && mb.isActiveAndEnabled) Messages.Send(mb, "Update");
            Coroutines.StepAll();
            foreach (var mb in live)
                if (mb._started && mb.isActiveAndEnabled) Messages.Send(mb, "LateUpdate");
            TickUI();
        }

        // OnApplicationQuit on every script, then every object is destroyed (OnDisable, OnDestroy).
        public static void Quit()
        {
            QuitRequested = true;
            foreach (var mb in LiveBehaviours())
                if (!mb._destroyed) Messages.Send(mb, "OnApplicationQuit");
            DestroyAll();
            PlayerPrefs.Save();
        }

        // Clears the scene and the clock, for a fresh start in the same process (tests).
        public static void Reset()
        {
            DestroyAll();
            Coroutines.Clear();
            QuitRequested = false;
            ExceptionCount = 0;
            LastException = null;
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.unscaledTime = 0f;
            Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
        }

        static void DestroyAll()
        {
            foreach (var go in GameObject.Scene.ToArray()) Object.DestroyImmediate(go);
        }

        static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.Scene.ToArray())
                foreach (var c in go._components)
                    if (c is MonoBehaviour mb && !mb._destroyed) list.Add(mb);
            return list;
        }

        // The UI Toolkit stand-in's per-frame hook, found by name so this part builds on its own.
        static void TickUI()
        {
            if (!_uiTickLooked)
            {
                _uiTickLooked = true;
                var t = typeof(EngineHost).Assembly.GetType("UnityEngine.UIElements.UIElementsLoop");
                var m = t?.GetMethod("Tick", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) _uiTick = (Action)Delegate.CreateDelegate(typeof(Action), m);
                else Debug.LogWarning("UIElementsLoop.Tick not found; panel schedulers will not run.");
            }
            if (_uiTick == null) return;
            try
            {
                _uiTick();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }

    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }

        public override void Reset() => _until = -1f;
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal Coroutine _waitCo;
        internal AsyncOperation _waitOp;
        internal bool _done;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> _running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { _owner = owner };
            co._stack.Push(routine);
            _running.Add(co);
            // The first step runs at once, as in Unity.
            Advance(co);
            return co;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in _running)
                if (ReferenceEquals(c._owner, owner)) c._done = true;
        }

        internal static void Clear()
        {
            foreach (var c in _running) c._done = true;
            _running.Clear();
        }

        internal static void StepAll()
        {
            var blocked = new List<Coroutine>();
            foreach (var co in _running.ToArray())
            {
                if (co._waitCo != null && !co._waitCo._done) blocked.Add(co);
                else StepOne(co);
            }
            // A coroutine waiting on one that finished this frame resumes in the same frame.
            bool progress = true;
            while (progress && blocked.Count > 0)
            {
                progress = false;
                foreach (var co in blocked.ToArray())
                {
                    if (co._waitCo != null && !co._waitCo._done) continue;
                    blocked.Remove(co);
                    StepOne(co);
                    progress = true;
                }
            }
            _running.RemoveAll(c => c._done);
        }

        static void StepOne(Coroutine co)
        {
            if (co._done) return;
            var go = co._owner.gameObject;
            if (co._owner._destroyed || go == null || !go.activeInHierarchy)
            {
                co._done = true;
                return;
            }
            if (co._waitCo != null && !co._waitCo._done) return;
            if (co._waitOp != null && !co._waitOp.isDone) return;
            co._waitCo = null;
            co._waitOp = null;
            Advance(co);
        }

        // Runs the coroutine until its next yield; nested enumerators run inside it.
        static void Advance(Coroutine co)
        {
            while (!co._done)
            {
                var top = co._stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co._done = true;
                    return;
                }
                if (!more)
                {
                    co._stack.Pop();
                    if (co._stack.Count == 0) co._done = true;
                    continue;
                }
                // A finished custom instruction has been popped above; a waiting one waits a frame.
                if (top is CustomYieldInstruction) return;
                switch (top.Current)
                {
                    case IEnumerator inner:
                        co._stack.Push(inner);
                        continue;
                    case Coroutine other:
                        co._waitCo = other;
                        return;
                    case AsyncOperation op:
                        co._waitOp = op;
                        return;
                    // Any other yielded value, null included, resumes on the next Step, so a
                    // YieldInstruction type with no case here waits only one frame.
                    default:
                        return;
                }
            }
        }
    }
}
