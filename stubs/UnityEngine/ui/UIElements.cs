// Stand-in for UnityEngine.UIElements (visual elements, inline styles, schedules, pointer events, manipulators, pointer capture) and the text anchors and font styles they use; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum DisplayStyle { Flex, None }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Position { Relative, Absolute }

    /// <summary>A style value: unset until a value is given.</summary>
    public partial struct StyleFloat
    {
        public float value;
        public bool isSet;
        public StyleFloat(float v) { value = v; isSet = true; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public partial struct StyleLength
    {
        public float value;
        public bool isSet;
        public StyleLength(float v) { value = v; isSet = true; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public partial struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value;
        public bool isSet;
        public StyleEnum(T v) { value = v; isSet = true; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public partial struct StyleBackground
    {
        public Texture2D texture;
        public StyleBackground(Texture2D t) { texture = t; }
    }

    /// <summary>The element's inline style: what is set is what is read.</summary>
    public sealed partial class InlineStyle
    {
        public StyleFloat opacity;
        public StyleFloat flexGrow;
        public StyleFloat flexShrink;
        public StyleLength left;
        public StyleLength top;
        public StyleLength right;
        public StyleLength bottom;
        public StyleLength minWidth;
        public StyleEnum<Position> position;
        public StyleLength width;
        public StyleLength height;
        public StyleLength marginTop;
        public StyleLength marginBottom;
        public StyleLength marginRight;
        public StyleLength marginLeft;
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<Align> alignItems;
        public StyleEnum<Wrap> flexWrap;
        public StyleEnum<TextAnchor> unityTextAlign;
        public StyleEnum<FontStyle> unityFontStyleAndWeight;
        public StyleBackground backgroundImage;
    }

    /// <summary>Values in use after layout; without a layout pass they are the inline values.</summary>
    public sealed partial class ResolvedStyle
    {
        private readonly VisualElement m_owner;
        internal ResolvedStyle(VisualElement owner) { m_owner = owner; }
        public float left => m_owner.style.left.value;
        public float top => m_owner.style.top.value;
        public float opacity => m_owner.style.opacity.isSet ? m_owner.style.opacity.value : 1f;
        public DisplayStyle display => m_owner.style.display.value;
    }

    public partial interface IPanel
    {
        VisualElement visualTree { get; }
    }

    /// <summary>A screen-sized panel whose tree holds the UI.</summary>
    public sealed partial class RuntimePanel : IPanel
    {
        public VisualElement visualTree { get; }
        public RuntimePanel(float width, float height)
        {
            visualTree = new VisualElement { name = "root" };
            visualTree.style.width = width;
            visualTree.style.height = height;
            visualTree.m_panel = this;
        }

        /// <summary>The panel's frame: runs the due scheduled work of every element in its tree.</summary>
        public void Update(long timeMs) => visualTree.RunScheduled(timeMs);
    }

    public partial class VisualElement
    {
        private readonly List<VisualElement> m_children = new List<VisualElement>();
        private readonly Dictionary<Type, List<Delegate>> m_callbacks = new Dictionary<Type, List<Delegate>>();
        internal IPanel m_panel;

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public InlineStyle style { get; } = new InlineStyle();
        public ResolvedStyle resolvedStyle { get; }
        public bool enabledSelf { get; private set; } = true;
        public int childCount => m_children.Count;
        public VisualElement this[int index] => m_children[index];
        public IEnumerable<VisualElement> Children() => m_children;

        public VisualElement() { resolvedStyle = new ResolvedStyle(this); schedule = new VisualElementScheduler(); }

        public IVisualElementScheduler schedule { get; }

        internal void RunScheduled(long timeMs)
        {
            ((VisualElementScheduler)schedule).Run(timeMs);
            foreach (VisualElement c in m_children.ToArray()) c.RunScheduled(timeMs);
        }

        public IPanel panel => m_panel ?? parent?.panel;

        /// <summary>Left/top offsets add up from the root; an unset width or height is measured by the
        /// content: the widest shown child, and the children's heights stacked (a column).</summary>
        public Rect worldBound
        {
            get
            {
                Rect p = parent?.worldBound ?? new Rect(0, 0, 0, 0);
                return new Rect(p.x + style.left.value, p.y + style.top.value, measure(true), measure(false));
            }
        }

        /// <summary>
        /// Margins and absolute position are ignored by this measure, while Unity's layout counts
        /// them.
        /// </summary>
        private float measure(bool width)
        {
            StyleLength set = width ? style.width : style.height;
            if (set.isSet) return set.value;
            float size = 0f;
            foreach (VisualElement c in m_children)
            {
                if (c.style.display.value == DisplayStyle.None) continue;
                float s = c.measure(width);
                size = width ? Math.Max(size, s) : size + s;
            }
            return size;
        }

        public void Add(VisualElement child)
        {
            child.parent?.Remove(child);
            m_children.Add(child);
            child.parent = this;
        }

        public void Insert(int index, VisualElement child)
        {
            child.parent?.Remove(child);
            // An out-of-range index is clamped here, while Unity throws
            // ArgumentOutOfRangeException.
            m_children.Insert(Math.Clamp(index, 0, m_children.Count), child);
            child.parent = this;
        }

        public void Remove(VisualElement child)
        {
            if (m_children.Remove(child)) child.parent = null;
        }


        public void Clear()
        {
            foreach (VisualElement c in m_children) c.parent = null;
            m_children.Clear();
        }

        /// <summary>
        /// Only enabledSelf changes: SendEvent here still calls a disabled element's callbacks,
        /// while Unity skips disabled elements for most events.
        /// </summary>
        public void SetEnabled(bool value) => enabledSelf = value;

        /// <summary>
        /// The same callback registered twice is kept twice and called twice here, while Unity
        /// ignores a second registration of a callback for the same phase.
        /// </summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            if (!m_callbacks.TryGetValue(typeof(TEventType), out List<Delegate> list))
                m_callbacks[typeof(TEventType)] = list = new List<Delegate>();
            list.Add(callback);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            if (m_callbacks.TryGetValue(typeof(TEventType), out List<Delegate> list))
                list.Remove(callback);
        }

        /// <summary>Dispatches to this element and bubbles to its parents until stopped; a captured
        /// pointer's events go to the element that holds the capture.</summary>
        public void SendEvent(EventBase evt)
        {
            VisualElement target = this;
            if (evt is IPointerEvent pe && PointerCaptureHelper.GetCapturingElement(pe.pointerId) is VisualElement holder)
                target = holder;
            evt.target = target;
            // Every event bubbles here, MouseEnterEvent included, though it does not bubble in
            // Unity, and there is no trickle-down phase before the bubbling.
            for (VisualElement e = target; e != null && !evt.isPropagationStopped; e = e.parent)
            {
                if (!e.m_callbacks.TryGetValue(evt.GetType(), out List<Delegate> list)) continue;
                foreach (Delegate d in list.ToArray())
                    d.DynamicInvoke(evt);
            }
        }
    }

    public partial class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public partial class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public partial interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public partial interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
    }

    /// <summary>Work runs at the panel's next update, then again each interval if one is given.</summary>
    internal sealed class VisualElementScheduler : IVisualElementScheduler
    {
        private readonly List<Item> m_items = new List<Item>();

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new Item(timerUpdateEvent);
            m_items.Add(item);
            return item;
        }

        internal void Run(long timeMs)
        {
            foreach (Item item in m_items.ToArray())
            {
                if (item.Paused || (item.LastRunMs.HasValue && timeMs - item.LastRunMs.Value < item.IntervalMs)) continue;
                item.LastRunMs = timeMs;
                if (item.IntervalMs <= 0) m_items.Remove(item);
                item.Action();
            }
        }

        private sealed class Item : IVisualElementScheduledItem
        {
            public readonly Action Action;
            public long IntervalMs;
            public long? LastRunMs;
            public bool Paused;
            public Item(Action action) { Action = action; }
            public IVisualElementScheduledItem Every(long intervalMs) { IntervalMs = intervalMs; return this; }
            public void Pause() => Paused = true;
        }
    }

    public abstract partial class EventBase
    {
        public VisualElement target { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
    }

    public partial interface IPointerEvent
    {
        int pointerId { get; }
    }

    public abstract partial class PointerEventBase : EventBase, IPointerEvent
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public Vector3 position { get; set; }
    }

    public sealed partial class PointerDownEvent : PointerEventBase { }
    public sealed partial class PointerMoveEvent : PointerEventBase { }
    public sealed partial class PointerUpEvent : PointerEventBase { }

    public sealed partial class MouseEnterEvent : EventBase { }
    public sealed partial class ClickEvent : EventBase { }

    public sealed partial class PointerCaptureOutEvent : EventBase
    {
        public int pointerId { get; set; }
    }

    /// <summary>Assigning target registers the manipulator's callbacks on it (and unregisters them from the previous one).</summary>
    public abstract partial class PointerManipulator
    {
        private VisualElement m_target;
        public VisualElement target
        {
            get => m_target;
            set
            {
                if (m_target != null) UnregisterCallbacksFromTarget();
                m_target = value;
                if (m_target != null) RegisterCallbacksOnTarget();
            }
        }
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    /// <summary>One holder per pointer; losing the capture sends PointerCaptureOutEvent to the old holder.</summary>
    public static partial class PointerCaptureHelper
    {
        private static readonly Dictionary<int, VisualElement> s_capture = new Dictionary<int, VisualElement>();

        internal static VisualElement GetCapturingElement(int pointerId) =>
            s_capture.TryGetValue(pointerId, out VisualElement e) ? e : null;

        public static bool HasPointerCapture(VisualElement handler, int pointerId) =>
            handler != null && GetCapturingElement(pointerId) == handler;

        public static void CapturePointer(VisualElement handler, int pointerId)
        {
            VisualElement old = GetCapturingElement(pointerId);
            if (old == handler) return;
            // The new holder gets no PointerCaptureEvent here, though Unity sends it one; only the
            // old holder hears of the change.
            s_capture[pointerId] = handler;
            old?.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }

        public static void ReleasePointer(VisualElement handler, int pointerId)
        {
            if (!HasPointerCapture(handler, pointerId)) return;
            s_capture.Remove(pointerId);
            handler.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}
