// Stand-in for Unity's UI Toolkit (no Unity on this machine): events, callbacks and dispatch.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler { }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        internal virtual bool IsPointerEvent => false;

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        /// <summary>
        /// Dispose does nothing here, because no pool exists and the event stays usable. In Unity,
        /// disposing a pooled event returns it to its pool.
        /// </summary>
        public void Dispose() { }
    }

    // No pool: GetPooled hands out a fresh event.
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled()
        {
            return new T();
        }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int button { get; set; }
        public Vector3 position { get; set; }
        internal override bool IsPointerEvent => true;
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shiftKey { get; set; }

        public static T GetPooled(char c, KeyCode keyCode)
        {
            var e = new T();
            e.character = c;
            e.keyCode = keyCode;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }

        public GeometryChangedEvent()
        {
            bubbles = false;
            tricklesDown = false;
        }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            return new GeometryChangedEvent { oldRect = oldRect, newRect = newRect };
        }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            return new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
        }
    }

    // Holds the callbacks of one element and runs them in Unity's order.
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Entry
        {
            internal Type type;
            internal Delegate key;
            internal Action<EventBase> run;
            internal bool trickle;
        }

        private List<Entry> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            AddEntry(typeof(TEventType), callback, e => callback((TEventType)e), useTrickleDown);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            RemoveEntry(typeof(TEventType), callback, useTrickleDown);
        }

        private void AddEntry(Type t, Delegate key, Action<EventBase> run, TrickleDown td)
        {
            if (_callbacks == null) _callbacks = new List<Entry>();
            bool trickle = td == TrickleDown.TrickleDown;
            // Unity ignores a second registration of the same callback.
            foreach (var c in _callbacks)
                if (c.type == t && c.trickle == trickle && Equals(c.key, key)) return;
            _callbacks.Add(new Entry { type = t, key = key, run = run, trickle = trickle });
            OnCallbackAdded(t);
        }

        private void RemoveEntry(Type t, Delegate key, TrickleDown td)
        {
            if (_callbacks == null || key == null) return;
            bool trickle = td == TrickleDown.TrickleDown;
            _callbacks.RemoveAll(c => c.type == t && c.trickle == trickle && Equals(c.key, key));
        }

        internal virtual void OnCallbackAdded(Type t) { }

        internal bool HasCallback(Type t)
        {
            if (_callbacks == null) return false;
            foreach (var c in _callbacks)
                if (c.type == t) return true;
            return false;
        }

        // phase: 0 trickle-down (trickle callbacks only), 1 at target (all), 2 bubble-up (no-trickle only).
        internal void Invoke(EventBase e, int phase)
        {
            if (_callbacks == null) return;
            var t = e.GetType();
            foreach (var c in _callbacks.ToArray())
            {
                if (c.type != t) continue;
                if (phase == 0 && !c.trickle) continue;
                if (phase == 2 && c.trickle) continue;
                if (!_callbacks.Contains(c)) continue;
                c.run(e);
            }
        }

        public abstract void SendEvent(EventBase e);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            var h = control as CallbackEventHandler;
            if (h == null) return false;
            h.RegisterCallback(callback);
            return true;
        }
    }

    public interface INotifyValueChanged<T> { }
}
