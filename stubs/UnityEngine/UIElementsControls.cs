// Stand-in for Unity's UI Toolkit (no Unity on this machine): the controls src builds.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        private VisualElement _target;

        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target != null) UnregisterCallbacksFromTarget();
                _target = value;
                if (_target != null) RegisterCallbacksOnTarget();
            }
        }

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null && manipulator.target == ele) manipulator.target = null;
        }
    }

    // Fires clicked on a ClickEvent reaching its target (the hold delay/interval are kept, not timed).
    public class Clickable : Manipulator
    {
        public event Action clicked;
        public long delay { get; }
        public long interval { get; }

        public Clickable(Action handler)
        {
            clicked = handler;
        }

        public Clickable(Action handler, long delay, long interval) : this(handler)
        {
            this.delay = delay;
            this.interval = interval;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<ClickEvent>(OnClick);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<ClickEvent>(OnClick);
        }

        /// <summary>
        /// Unity's Clickable reacts to pointer and mouse down/up sequences. This stub fires clicked
        /// only when a ClickEvent is dispatched to the target, so sending PointerDownEvent and
        /// PointerUpEvent alone never triggers it.
        /// </summary>
        private void OnClick(ClickEvent e)
        {
            if (target == null || !target.enabledInHierarchy) return;
            clicked?.Invoke();
        }
    }

    public class TextElement : VisualElement
    {
        private string _text = string.Empty;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }

        public Label(string text)
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        private Clickable _clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => _clickable;
            set
            {
                if (_clickable != null && _clickable.target == this) this.RemoveManipulator(_clickable);
                _clickable = value;
                if (_clickable != null) this.AddManipulator(_clickable);
            }
        }

        public event Action clicked
        {
            add
            {
                if (_clickable == null) clickable = new Clickable(value);
                else _clickable.clicked += value;
            }
            remove
            {
                if (_clickable != null) _clickable.clicked -= value;
            }
        }
    }

    public class Image : VisualElement { }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        public Label labelElement { get; } = new Label();

        public string label
        {
            get => labelElement.text;
            set => labelElement.text = value;
        }

        protected BaseField(string label)
        {
            focusable = true;
            labelElement.text = label ?? string.Empty;
        }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                // Like Unity, only an element on a panel sends the change.
                if (panel != null) SendEvent(ChangeEvent<TValueType>.GetPooled(previous, _value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
        }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public class TextField : BaseField<string>, ITextEdition
    {
        public TextField() : this(null) { }

        public TextField(string label) : this(label, -1, false, false, '*') { }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label)
        {
            this.maxLength = maxLength;
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
            SetValueWithoutNotify(string.Empty);
        }

        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public string placeholder { get; set; }
        public ITextEdition textEdition => this;

        public override string value
        {
            get => base.value;
            set => base.value = Clip(value);
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(Clip(newValue));
        }

        private string Clip(string v)
        {
            v = v ?? string.Empty;
            return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }

        public ScrollerVisibility verticalScrollerVisibility { get; set; } = ScrollerVisibility.Hidden;
        public int cursorIndex { get; private set; }
        public int selectIndex { get; private set; }

        public void SelectRange(int cursorIndex, int selectionIndex)
        {
            this.cursorIndex = Math.Max(0, Math.Min(cursorIndex, value.Length));
            selectIndex = Math.Max(0, Math.Min(selectionIndex, value.Length));
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }

        public Toggle(string label) : base(label)
        {
            // A click flips the value, as Unity's toggle does.
            RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) value = !value; });
        }

        public string text
        {
            get => label;
            set => label = value;
        }
    }

    // No layout: the scrollable range stays 0 unless the code sets highValue.
    public class Scroller : VisualElement
    {
        private float _value;

        public event Action<float> valueChanged;
        public float lowValue { get; set; }
        public float highValue { get; set; }

        public float value
        {
            get => _value;
            set
            {
                float v = Math.Max(lowValue, Math.Min(highValue, value));
                if (v == _value) return;
                _value = v;
                valueChanged?.Invoke(v);
            }
        }
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _viewport = new VisualElement { name = "unity-content-viewport" };
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToClassList("unity-scroll-view");
            hierarchy.Add(_viewport);
            _viewport.hierarchy.Add(_content);
            hierarchy.Add(verticalScroller);
            hierarchy.Add(horizontalScroller);
        }

        public override VisualElement contentContainer => _content;
        public VisualElement contentViewport => _viewport;
        public Scroller verticalScroller { get; } = new Scroller { name = "unity-vertical-scroller" };
        public Scroller horizontalScroller { get; } = new Scroller { name = "unity-horizontal-scroller" };
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;

        /// <summary>
        /// Each scroller clamps to its lowValue and highValue range, and both start at 0, so
        /// setting scrollOffset here leaves it at (0, 0) unless highValue was raised first. Unity
        /// instead derives the scrollable range from the size of the content.
        /// </summary>
        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }

        /// <summary>
        /// This does nothing here, whereas Unity moves the scroll offset so that the child becomes
        /// visible.
        /// </summary>
        public void ScrollTo(VisualElement child) { }
    }
}
