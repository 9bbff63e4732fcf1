// Stand-in for UI Toolkit's controls (UnityEngine.UIElements): Label, Button (Clickable), TextField, Toggle, Slider, Image, ScrollView (Scroller), ListView and TemplateContainer.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        public static readonly string ussClassName = "unity-text-element";
        private string _text = string.Empty;

        public TextElement() { AddToClassList(ussClassName); }

        /// <summary>Setting a different text on an attached element sends a ChangeEvent&lt;string&gt;, as Unity's TextElement does.</summary>
        public virtual string text
        {
            get => _text;
            set
            {
                value ??= string.Empty;
                if (_text == value) return;
                var previous = _text;
                _text = value;
                MarkDirtyRepaint();
                if (panel != null) SendEvent(new ChangeEvent<string>(previous, value));
            }
        }
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    /// <summary>
    /// Turns a press and release of the pointer on its element into a click: the press captures the pointer, and
    /// the release over the element (or a descendant) raises <see cref="clicked"/>.
    /// </summary>
    public class Clickable
    {
        private VisualElement _target;
        private int _pointer = -1;

        public Clickable(Action handler) { if (handler != null) clicked += handler; }

        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;
        public bool active => _pointer >= 0;

        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target != null)
                {
                    _target.UnregisterCallback<PointerDownEvent>(OnDown);
                    _target.UnregisterCallback<PointerUpEvent>(OnUp);
                    _target.UnregisterCallback<PointerCancelEvent>(OnCancel);
                    _target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
                    _target.UnregisterCallback<NavigationSubmitEvent>(OnSubmit);
                }
                _target = value;
                if (_target == null) return;
                _target.RegisterCallback<PointerDownEvent>(OnDown);
                _target.RegisterCallback<PointerUpEvent>(OnUp);
                _target.RegisterCallback<PointerCancelEvent>(OnCancel);
                _target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
                _target.RegisterCallback<NavigationSubmitEvent>(OnSubmit);
            }
        }

        private void OnDown(PointerDownEvent e)
        {
            if (active || (e.pointerType == PointerType.mouse && e.button != 0)) return;
            _pointer = e.pointerId;
            _target.CapturePointer(e.pointerId);
        }

        private void OnUp(PointerUpEvent e)
        {
            if (!active || e.pointerId != _pointer) return;
            _pointer = -1;
            _target.ReleasePointer(e.pointerId);
            var over = e.elementUnderPointer;
            if (over != null ? over == _target || _target.Contains(over) : _target.ContainsPoint(_target.WorldToLocal(e.position)))
                Invoke(e);
        }

        private void OnCancel(PointerCancelEvent e)
        {
            if (!active || e.pointerId != _pointer) return;
            _pointer = -1;
            _target.ReleasePointer(e.pointerId);
        }

        private void OnCaptureOut(PointerCaptureOutEvent e) { if (e.pointerId == _pointer) _pointer = -1; }

        private void OnSubmit(NavigationSubmitEvent e) => Invoke(e);

        protected void Invoke(EventBase evt)
        {
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        private Clickable _clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => _clickable;
            set
            {
                if (_clickable != null) _clickable.target = null;
                _clickable = value;
                if (_clickable != null) _clickable.target = this;
            }
        }

        public event Action clicked
        {
            add { if (_clickable == null) clickable = new Clickable(value); else _clickable.clicked += value; }
            remove { if (_clickable != null) _clickable.clicked -= value; }
        }
    }

    // ── Fields ──

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = "unity-base-field__label";
        public static readonly string inputUssClassName = "unity-base-field__input";

        private TValueType _value;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label { focusable = true };
            labelElement.AddToClassList(labelUssClassName);
            this.visualInput = visualInput ?? new VisualElement();
            this.visualInput.AddToClassList(inputUssClassName);
            hierarchy.Add(this.visualInput);
            this.label = label;
        }

        public Label labelElement { get; }
        internal VisualElement visualInput { get; }

        /// <summary>The label element is in the field only while the label is not empty.</summary>
        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value;
                bool show = !string.IsNullOrEmpty(value);
                if (show && labelElement.hierarchy.parent == null) hierarchy.Insert(0, labelElement);
                else if (!show && labelElement.hierarchy.parent == this) hierarchy.Remove(labelElement);
            }
        }

        protected TValueType rawValue { get => _value; set => _value = value; }

        /// <summary>Setting a different value sends a ChangeEvent while the field is in a panel.</summary>
        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                if (panel != null && !EqualityComparer<TValueType>.Default.Equals(previous, _value))
                    SendEvent(new ChangeEvent<TValueType>(previous, _value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
            MarkDirtyRepaint();
        }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    public class TextField : BaseField<string>, ITextEdition
    {
        public new static readonly string ussClassName = "unity-text-field";

        public TextField() : this(null) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label, null)
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList("unity-text-field__input");
            this.maxLength = maxLength;
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
            rawValue = string.Empty;
        }

        public override string value { get => base.value; set => base.value = value ?? string.Empty; }
        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? string.Empty);

        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public bool isReadOnly { get; set; }

        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { get => placeholderText; set => placeholderText = value ?? string.Empty; }
        bool ITextEdition.hidePlaceholderOnFocus { get => hidePlaceholderOnFocus; set => hidePlaceholderOnFocus = value; }

        internal string placeholderText = string.Empty;
        internal bool hidePlaceholderOnFocus;
    }

    public class Toggle : BaseField<bool>
    {
        public new static readonly string ussClassName = "unity-toggle";
        private readonly Label _text;

        public Toggle() : this(null) { }

        public Toggle(string label) : base(label, null)
        {
            AddToClassList(ussClassName);
            var check = new VisualElement { pickingMode = PickingMode.Ignore };
            check.AddToClassList("unity-toggle__checkmark");
            visualInput.hierarchy.Add(check);
            _text = new Label { pickingMode = PickingMode.Ignore };
            _text.AddToClassList("unity-toggle__text");
            var click = new Clickable(() => value = !value);
            click.target = this;
        }

        /// <summary>The text beside the checkmark.</summary>
        public string text
        {
            get => _text.text;
            set
            {
                _text.text = value;
                if (!string.IsNullOrEmpty(value) && _text.hierarchy.parent == null) visualInput.hierarchy.Add(_text);
                else if (string.IsNullOrEmpty(value) && _text.hierarchy.parent != null) _text.RemoveFromHierarchy();
            }
        }
    }

    public enum SliderDirection { Horizontal, Vertical }

    /// <summary>A float slider: the value is kept within lowValue..highValue; its parts carry Unity's class names.</summary>
    public class Slider : BaseField<float>
    {
        public new static readonly string ussClassName = "unity-slider";
        private float _low, _high = 10f;

        public Slider() : this(null) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : base(label, null)
        {
            AddToClassList(ussClassName);
            AddToClassList("unity-base-slider");
            visualInput.AddToClassList("unity-base-slider__input");
            var drag = new VisualElement();
            drag.AddToClassList("unity-base-slider__drag-container");
            var tracker = new VisualElement();
            tracker.AddToClassList("unity-base-slider__tracker");
            // The dragger has no pointer handling and is never positioned from the value in this
            // stub. In Unity's slider it can be dragged and is moved to match the value.
            dragElement = new VisualElement();
            dragElement.AddToClassList("unity-base-slider__dragger");
            var border = new VisualElement();
            border.AddToClassList("unity-base-slider__dragger-border");
            drag.hierarchy.Add(tracker);
            drag.hierarchy.Add(border);
            drag.hierarchy.Add(dragElement);
            visualInput.hierarchy.Add(drag);
            _low = start;
            _high = end;
            this.direction = direction;
            this.pageSize = pageSize;
            SetValueWithoutNotify(start);
        }

        public VisualElement dragElement { get; }
        /// <summary>
        /// direction and pageSize are only stored here. In Unity, setting direction also switches
        /// the slider's horizontal or vertical variant class, which this stub never adds.
        /// </summary>
        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }

        public float lowValue { get => _low; set { if (_low == value) return; _low = value; Reclamp(); } }
        public float highValue { get => _high; set { if (_high == value) return; _high = value; Reclamp(); } }

        private void Reclamp() => this.value = rawValue;

        private float Clamp(float v) => Mathf.Clamp(v, Math.Min(_low, _high), Math.Max(_low, _high));

        public override float value { get => base.value; set => base.value = Clamp(value); }
        public override void SetValueWithoutNotify(float newValue) => base.SetValueWithoutNotify(Clamp(newValue));
    }

    // ── Scrolling ──

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public class Scroller : VisualElement
    {
        public static readonly string ussClassName = "unity-scroller";

        public Scroller() : this(0f, 0f, null) { }

        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            AddToClassList(ussClassName);
            AddToClassList(direction == SliderDirection.Vertical ? "unity-scroller--vertical" : "unity-scroller--horizontal");
            // Unity's Scroller also holds low and high repeat buttons beside its slider; this one
            // has the slider alone.
            slider = new Slider(lowValue, highValue, direction);
            slider.AddToClassList("unity-scroller__slider");
            hierarchy.Add(slider);
            this.direction = direction;
            if (valueChanged != null) this.valueChanged += valueChanged;
        }

        public event Action<float> valueChanged;
        public Slider slider { get; }
        public SliderDirection direction { get; set; }
        public float highValue { get => slider.highValue; set { var before = slider.value; slider.highValue = value; if (slider.value != before) valueChanged?.Invoke(slider.value); } }

        /// <summary>Kept within lowValue..highValue; a change raises valueChanged.</summary>
        public float value
        {
            get => slider.value;
            set
            {
                var before = slider.value;
                slider.SetValueWithoutNotify(value);
                if (slider.value != before) valueChanged?.Invoke(slider.value);
            }
        }
    }

    /// <summary>
    /// A scrolling view: children go into its content container inside the viewport; scrollOffset is kept within
    /// what the content's height and width exceed the viewport's by (both as their inline style sets them).
    /// </summary>
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        private readonly VisualElement _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            contentViewport.style.width = Length.Percent(100f);
            contentViewport.style.height = Length.Percent(100f);
            _content = new VisualElement { name = "unity-content-container" };
            _content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.hierarchy.Add(_content);
            hierarchy.Add(contentViewport);
            // These scrollers get no valueChanged handler, so setting scrollOffset never moves the
            // content container, whereas Unity's ScrollView shifts its content by the offset.
            verticalScroller = new Scroller(0f, 0f, null, SliderDirection.Vertical) { name = "unity-vertical-scroller" };
            verticalScroller.AddToClassList("unity-scroll-view__vertical-scroller");
            horizontalScroller = new Scroller(0f, 0f, null, SliderDirection.Horizontal) { name = "unity-horizontal-scroller" };
            horizontalScroller.AddToClassList("unity-scroll-view__horizontal-scroller");
            // Unity's default style: the scrollers are thin bars along the right and bottom edges.
            verticalScroller.style.width = 13f;
            verticalScroller.style.right = 0f;
            horizontalScroller.style.height = 13f;
            horizontalScroller.style.bottom = 0f;
            hierarchy.Add(verticalScroller);
            hierarchy.Add(horizontalScroller);
            // mode and verticalScrollerVisibility are only stored here: both scrollers stay in the
            // hierarchy whatever their values. Unity's ScrollView hides a scroller that the mode
            // or visibility setting does not call for.
            mode = scrollViewMode;
            RegisterCallback<GeometryChangedEvent>(_ => UpdateRanges());
            _content.RegisterCallback<GeometryChangedEvent>(_ => UpdateRanges());
        }

        public override VisualElement contentContainer => _content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                UpdateRanges();
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }

        internal void UpdateRanges()
        {
            var c = _content.layout;
            var v = contentViewport.layout;
            verticalScroller.highValue = Mathf.Max(0f, c.height - v.height);
            horizontalScroller.highValue = Mathf.Max(0f, c.width - v.width);
        }
    }

    public enum SelectionType { None, Single, Multiple }

    /// <summary>
    /// A list over itemsSource: every item is made with makeItem and bound with bindItem (no virtualization), in
    /// an inner ScrollView whose content is itemsSource.Count x fixedItemHeight tall.
    /// </summary>
    public class ListView : VisualElement
    {
        public static readonly string ussClassName = "unity-list-view";
        private readonly ScrollView _scroll;
        private readonly List<VisualElement> _items = new List<VisualElement>();
        private Func<VisualElement> _makeItem;
        private Action<VisualElement, int> _bindItem;
        private IList _source;
        private float _itemHeight = 22f;

        public ListView()
        {
            AddToClassList(ussClassName);
            AddToClassList("unity-collection-view");
            _scroll = new ScrollView();
            _scroll.AddToClassList("unity-collection-view__scroll-view");
            _scroll.style.width = Length.Percent(100f);
            _scroll.style.height = Length.Percent(100f);
            hierarchy.Add(_scroll);
        }

        public Func<VisualElement> makeItem { get => _makeItem; set { _makeItem = value; Rebuild(); } }
        public Action<VisualElement, int> bindItem { get => _bindItem; set { _bindItem = value; RefreshItems(); } }
        public Action<VisualElement, int> unbindItem { get; set; }
        public Action<VisualElement> destroyItem { get; set; }
        public IList itemsSource { get => _source; set { _source = value; RefreshItems(); } }
        /// <summary>
        /// selectionType is only stored. Items in this stub can't be selected, while Unity's
        /// ListView tracks and changes a selection.
        /// </summary>
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public float fixedItemHeight { get => _itemHeight; set { _itemHeight = value; RefreshItems(); } }

        /// <summary>Rebinds every item to its index, making or removing items to match itemsSource.</summary>
        public void RefreshItems()
        {
            int count = _source?.Count ?? 0;
            while (_items.Count > count)
            {
                int last = _items.Count - 1;
                Discard(_items[last], last);
                _items.RemoveAt(last);
            }
            for (int i = 0; i < count; i++)
            {
                if (i >= _items.Count)
                {
                    var item = _makeItem != null ? _makeItem() : new Label();
                    if (item == null) { Debug.LogError("ListView.makeItem must return a valid VisualElement."); return; }
                    item.AddToClassList("unity-collection-view__item");
                    item.AddToClassList("unity-list-view__item");
                    item.style.height = _itemHeight;
                    _scroll.Add(item);
                    _items.Add(item);
                }
                else unbindItem?.Invoke(_items[i], i);
                Bind(_items[i], i);
            }
            _scroll.contentContainer.style.height = count * _itemHeight;
            _scroll.UpdateRanges();
        }

        /// <summary>Destroys every item and makes them again.</summary>
        public void Rebuild()
        {
            for (int i = _items.Count - 1; i >= 0; i--) Discard(_items[i], i);
            _items.Clear();
            RefreshItems();
        }

        private void Bind(VisualElement item, int index)
        {
            if (_bindItem != null) _bindItem(item, index);
            else if (item is Label label) label.text = _source[index]?.ToString() ?? "null";
        }

        private void Discard(VisualElement item, int index)
        {
            unbindItem?.Invoke(item, index);
            destroyItem?.Invoke(item);
            item.RemoveFromHierarchy();
        }
    }

    /// <summary>The root element a VisualTreeAsset is cloned into.</summary>
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() : this(null) { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }

        public string templateId { get; }
        public VisualTreeAsset templateSource { get; internal set; }
    }
}
