// Stand-in for Unity's UI Toolkit (no Unity on this machine): the per-frame hook that runs panels' work.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    // The frame pump of UI Toolkit: EngineHost.Step calls Tick once per frame.
    internal static class UIElementsLoop
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static readonly List<ScheduledItem> Items = new List<ScheduledItem>();

        internal static long NowMs => Clock.ElapsedMilliseconds;

        internal static void Add(ScheduledItem it)
        {
            if (!Items.Contains(it)) Items.Add(it);
        }

        internal static void Remove(ScheduledItem it)
        {
            Items.Remove(it);
            var parked = it.element.parkedItems;
            if (parked != null) parked.Remove(it);
        }

        // An item whose element left the panel waits on the element until it is attached again.
        internal static void Unpark(ScheduledItem it)
        {
            if (it.isActive) Add(it);
        }

        internal static void Tick()
        {
            // Geometry pass: a watched element whose box changed (or that joined the panel) gets a GeometryChangedEvent.
            foreach (var p in Panel.All.ToArray())
            {
                foreach (var e in new List<VisualElement>(p.geometryWatched))
                {
                    if (e.panel != p || !e.HasCallback(typeof(GeometryChangedEvent)))
                    {
                        p.geometryWatched.Remove(e);
                        continue;
                    }
                    var box = e.layout;
                    if (e.geometrySent == box) continue;
                    var old = e.geometrySent ?? new Rect(0f, 0f, 0f, 0f);
                    e.geometrySent = box;
                    try
                    {
                        e.SendEvent(GeometryChangedEvent.GetPooled(old, box));
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            }

            long now = NowMs;
            foreach (var it in Items.ToArray())
            {
                if (!it.isActive || !Items.Contains(it)) continue;
                if (it.element.panel == null)
                {
                    Items.Remove(it);
                    if (it.element.parkedItems == null) it.element.parkedItems = new List<ScheduledItem>();
                    it.element.parkedItems.Add(it);
                    continue;
                }
                it.RunIfDue(now);
            }
        }
    }
}
