// Stand-in for Unity's UI Toolkit (no Unity on this machine): VisualElement tree, panel and focus, and a plain
// box rule in place of a layout engine: the panel is the window's 380 x 640; a box is its style's width/height
// (pixels, or percent of its parent) where set, else an absolute element's parent box less left/right/top/bottom,
// else its parent's box; it sits at its style's left/top. Out of a panel every box is empty. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public abstract FocusController focusController { get; }

        public virtual void Focus()
        {
            // Unity only moves focus to an element that can take it (focusable and enabled) and
            // sends blur and focus events; this stub sets the focused element for any element in a
            // panel, whatever its focusable flag, and sends no events.
            var fc = focusController;
            if (fc != null) fc.focusedElement = this;
        }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; internal set; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    // One panel per UIDocument: its visualTree holds the document's root.
    internal sealed class Panel : IPanel
    {
        internal static readonly List<Panel> All = new List<Panel>();
        internal const float Width = 380f, Height = 640f;
        // Elements that listen for GeometryChangedEvent; the frame pump sends one when their box changes.
        internal readonly HashSet<VisualElement> geometryWatched = new HashSet<VisualElement>();

        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        internal Panel(string name)
        {
            visualTree = new VisualElement { name = name };
            visualTree.ownPanel = this;
            All.Add(this);
        }
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _kids = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly InlineStyle _style = new InlineStyle();
        private ResolvedStyle _resolved;
        private Hierarchy _hierarchy;
        private VisualElementScheduler _scheduler;
        private VisualElementStyleSheetSet _sheets;
        private IExperimentalFeatures _experimental;
        internal Panel ownPanel;
        internal List<ScheduledItem> parkedItems;
        internal Rect? geometrySent;

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public VisualElement parent { get; private set; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => _resolved ?? (_resolved = new ResolvedStyle(this, _style));
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => _hierarchy ?? (_hierarchy = new Hierarchy(this));
        public IVisualElementScheduler schedule => _scheduler ?? (_scheduler = new VisualElementScheduler(this));
        public VisualElementStyleSheetSet styleSheets => _sheets ?? (_sheets = new VisualElementStyleSheetSet());
        public IExperimentalFeatures experimental => _experimental ?? (_experimental = new ExperimentalFeatures(this));

        // The plain box rule (see the top of the file).
        public Rect layout => panel == null ? new Rect(0f, 0f, 0f, 0f) : Box();
        public Rect worldBound
        {
            get
            {
                var r = layout;
                // Unity's worldBound also applies each element's transform (scale, translate,
                // rotate); this stub only adds up the box positions of the ancestors, so the scale
                // that ExperimentalFeatures.Scale sets has no effect here.
                if (panel != null)
                    for (var a = parent; a != null; a = a.parent) r.position += a.Box().position;
                return r;
            }
        }
        public Rect contentRect => new Rect(0f, 0f, layout.width, layout.height);

        private Rect Box()
        {
            if (parent == null) return new Rect(0f, 0f, Panel.Width, Panel.Height);
            var p = parent.Box();
            bool abs = _style.position.keyword == StyleKeyword.Undefined && _style.position.value == Position.Absolute;
            float x = Len(_style.left, p.width) ?? 0f, y = Len(_style.top, p.height) ?? 0f;
            float w = Len(_style.width, p.width) ?? (abs ? p.width - x - (Len(_style.right, p.width) ?? 0f) : p.width);
            float h = Len(_style.height, p.height) ?? (abs ? p.height - y - (Len(_style.bottom, p.height) ?? 0f) : p.height);
            return new Rect(x, y, Math.Max(0f, w), Math.Max(0f, h));
        }

        private static float? Len(StyleLength l, float of)
        {
            if (l.keyword != StyleKeyword.Undefined || l.value.keyword != StyleKeyword.Undefined) return null;
            return l.value.unit == LengthUnit.Percent ? of * l.value.value / 100f : l.value.value;
        }

        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.parent != null) e = e.parent;
                return e.ownPanel;
            }
        }

        public override FocusController focusController => panel?.focusController;

        public void SetEnabled(bool value)
        {
            // This stub only sets the flag; Unity's SetEnabled also sets the disabled pseudo-state
            // that style sheets match on.
            enabledSelf = value;
        }

        public void MarkDirtyRepaint() { }

        // Class list.
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || _classes.Contains(className)) return;
            _classes.Add(className);
        }

        public void RemoveFromClassList(string className)
        {
            _classes.Remove(className);
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        public void ToggleInClassList(string className)
        {
            if (_classes.Contains(className)) _classes.Remove(className);
            else AddToClassList(className);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public IEnumerable<string> GetClasses() => _classes.ToArray();

        // Logical children (through contentContainer).
        public void Add(VisualElement child)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Add(child);
            else cc.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Insert(index, element);
            else cc.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Remove(element);
            else cc.Remove(element);
        }

        public void RemoveAt(int index)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.RemoveAt(index);
            else cc.RemoveAt(index);
        }

        public void Clear()
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Clear();
            else cc.Clear();
        }

        public int childCount => contentContainer == this ? _kids.Count : contentContainer.childCount;
        public VisualElement this[int key] => ElementAt(key);
        public VisualElement ElementAt(int index) => contentContainer == this ? _kids[index] : contentContainer.ElementAt(index);
        public int IndexOf(VisualElement element) => contentContainer == this ? _kids.IndexOf(element) : contentContainer.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer == this ? _kids.ToArray() : contentContainer.Children();

        public void RemoveFromHierarchy()
        {
            parent?.hierarchy.Remove(this);
        }

        public void BringToFront()
        {
            if (parent == null) return;
            var kids = parent._kids;
            kids.Remove(this);
            kids.Add(this);
        }

        public void SendToBack()
        {
            if (parent == null) return;
            var kids = parent._kids;
            kids.Remove(this);
            kids.Insert(0, this);
        }

        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.parent)
                if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (var e = parent; e != null; e = e.parent)
                if (e is T t) return t;
            return null;
        }

        // Coordinates: a box's own space starts at its world position.
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public Rect WorldToLocal(Rect r) => new Rect(WorldToLocal(r.position), r.size);

        // Physical children, parent links and panel attach.
        public sealed class Hierarchy
        {
            private readonly VisualElement _owner;

            internal Hierarchy(VisualElement owner)
            {
                _owner = owner;
            }

            public int childCount => _owner._kids.Count;
            public VisualElement this[int key] => _owner._kids[key];
            public IEnumerable<VisualElement> Children() => _owner._kids.ToArray();

            public void Add(VisualElement child)
            {
                Insert(_owner._kids.Count, child);
            }

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == _owner || child.Contains(_owner)) throw new InvalidOperationException("Cannot add an element to itself or its child");
                if (child.parent == _owner)
                {
                    int old = _owner._kids.IndexOf(child);
                    _owner._kids.RemoveAt(old);
                    if (old < index) index--;
                    _owner._kids.Insert(Math.Max(0, Math.Min(index, _owner._kids.Count)), child);
                    return;
                }
                child.parent?.hierarchy.Remove(child);
                _owner._kids.Insert(Math.Max(0, Math.Min(index, _owner._kids.Count)), child);
                child.parent = _owner;
                var p = _owner.panel as Panel;
                if (p != null) child.Attached(p);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.parent != _owner) return;
                RemoveAt(_owner._kids.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                var child = _owner._kids[index];
                var p = _owner.panel;
                _owner._kids.RemoveAt(index);
                child.parent = null;
                if (p != null && p.focusController.focusedElement is VisualElement f && child.Contains(f))
                    p.focusController.focusedElement = null;
            }

            public void Clear()
            {
                for (int i = _owner._kids.Count - 1; i >= 0; i--) RemoveAt(i);
            }
        }

        // The subtree joined a panel: its boxes are sent afresh, parked jobs resume.
        private void Attached(Panel p)
        {
            geometrySent = null;
            p.geometryWatched.Add(this);
            if (parkedItems != null)
            {
                var items = parkedItems;
                parkedItems = null;
                foreach (var it in items) UIElementsLoop.Unpark(it);
            }
            foreach (var k in _kids) k.Attached(p);
        }

        internal override void OnCallbackAdded(Type t)
        {
            if (t == typeof(GeometryChangedEvent) && panel is Panel p) p.geometryWatched.Add(this);
        }

        // Trickle down from the root, then the target, then bubble up (pointer events skip disabled targets).
        public override void SendEvent(EventBase e)
        {
            if (e == null) return;
            if (e.IsPointerEvent && !enabledInHierarchy) return;
            e.target = this;
            var path = new List<VisualElement>();
            for (var a = parent; a != null; a = a.parent) path.Add(a);
            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0; i--)
                {
                    e.currentTarget = path[i];
                    path[i].Invoke(e, 0);
                    if (e.isPropagationStopped) return;
                }
            }
            e.propagationPhase = PropagationPhase.AtTarget;
            e.currentTarget = this;
            Invoke(e, 1);
            if (e.isPropagationStopped || !e.bubbles) return;
            e.propagationPhase = PropagationPhase.BubbleUp;
            foreach (var a in path)
            {
                e.currentTarget = a;
                a.Invoke(e, 2);
                if (e.isPropagationStopped) return;
            }
        }

        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : " " + name);
    }

    public class VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> _list = new List<StyleSheet>();

        public int count => _list.Count;
        public StyleSheet this[int index] => _list[index];

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet != null && !_list.Contains(styleSheet)) _list.Add(styleSheet);
        }
    }

    public interface IExperimentalFeatures
    {
        ITransitionAnimations animation { get; }
    }

    public interface ITransitionAnimations
    {
        ValueAnimation<float> Scale(float to, int duration);
    }

    // Animations jump to their end value (nothing is drawn).
    public sealed class ValueAnimation<T>
    {
        public int durationMs { get; set; }

        public void Start() { }
    }

    internal sealed class ExperimentalFeatures : IExperimentalFeatures, ITransitionAnimations
    {
        private readonly VisualElement _owner;

        internal ExperimentalFeatures(VisualElement owner)
        {
            _owner = owner;
        }

        public ITransitionAnimations animation => this;

        public ValueAnimation<float> Scale(float to, int duration)
        {
            _owner.style.scale = new Scale(new Vector3(to, to, 1f));
            return new ValueAnimation<float> { durationMs = duration };
        }
    }
}
