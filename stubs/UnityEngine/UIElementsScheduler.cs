// Stand-in for Unity's UI Toolkit (no Unity on this machine): element scheduler and its items.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's TimerState also offers deltaTime, the difference of now and start; this stub gives
    /// only start and now.
    /// </summary>
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
    }

    /// <summary>
    /// Unity's interface also exposes element, isActive, Resume and ForDuration; here element,
    /// isActive and Resume sit only on the internal ScheduledItem, and ForDuration is absent.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal sealed class VisualElementScheduler : IVisualElementScheduler
    {
        private readonly VisualElement _owner;

        internal VisualElementScheduler(VisualElement owner)
        {
            _owner = owner;
        }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent)
        {
            var it = new ScheduledItem(_owner, timerUpdateEvent);
            it.Resume();
            return it;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            return Execute(_ => updateEvent());
        }
    }

    // Runs once after its delay, or every interval after Every(ms), until paused or stopped.
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action<TimerState> _action;
        private long _delay;
        private long _interval;
        private bool _repeat;
        private Func<bool> _until;
        internal long startMs;
        internal long lastMs;
        internal long nextMs;

        public VisualElement element { get; }
        public bool isActive { get; internal set; }

        internal ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            _action = action;
        }

        public void Resume()
        {
            startMs = lastMs = UIElementsLoop.NowMs;
            nextMs = startMs + _delay;
            if (isActive) return;
            isActive = true;
            UIElementsLoop.Add(this);
        }

        public void Pause()
        {
            if (!isActive) return;
            isActive = false;
            UIElementsLoop.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            _delay = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            _delay = delayMs;
            nextMs = startMs + delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            _interval = intervalMs;
            _repeat = true;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            _until = stopCondition;
            return this;
        }

        private void Stop()
        {
            isActive = false;
            UIElementsLoop.Remove(this);
        }

        // A one-shot item stops before its action runs, so the action may re-arm it.
        internal void RunIfDue(long now)
        {
            if (now < nextMs) return;
            if (_until != null && _until())
            {
                Stop();
                return;
            }
            var state = new TimerState { start = lastMs, now = now };
            lastMs = now;
            if (_repeat) nextMs = now + Math.Max(0, _interval);
            else Stop();
            try
            {
                _action(state);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }
}
