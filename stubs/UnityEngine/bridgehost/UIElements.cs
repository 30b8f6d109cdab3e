// Stand-in for UnityEngine's UI elements (namespace UnityEngine.UIElements): a tree of elements with inline styles and scheduled callbacks; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum DisplayStyle { Flex, None }

    /// <summary>A style value: unset (keyword) or a value.</summary>
    public partial struct StyleEnum<T> where T : struct
    {
        public T value;
        public bool isSet;
        public StyleEnum(T v) { value = v; isSet = true; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public partial struct StyleLength
    {
        public float value;
        public bool isSet;
        public StyleLength(float v) { value = v; isSet = true; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public partial interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength width { get; set; }
        StyleLength fontSize { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
    }

    public partial interface IResolvedStyle
    {
        DisplayStyle display { get; }
    }

    public partial interface IVisualElementScheduledItem
    {
        /// <summary>Repeats the callback every intervalMs milliseconds.</summary>
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public partial interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action callback);
    }

    public partial class VisualElement
    {
        private readonly List<VisualElement> m_children = new List<VisualElement>();
        private readonly InlineStyle m_style = new InlineStyle();

        public string name { get; set; } = "";
        public VisualElement parent { get; private set; }
        public int childCount => m_children.Count;
        public IStyle style => m_style;
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public IVisualElementScheduler schedule => new Scheduler(this);
        public VisualElement this[int index] => m_children[index];

        public IEnumerable<VisualElement> Children() => m_children.ToList();

        public void Add(VisualElement child) => Insert(m_children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            child.parent?.m_children.Remove(child);
            m_children.Insert(index, child);
            child.parent = this;
        }

        public void Remove(VisualElement child)
        {
            if (!m_children.Remove(child)) throw new ArgumentException("The element is not a child of this element.");
            child.parent = null;
        }

        public void RemoveFromHierarchy() => parent?.Remove(this);

        private sealed class InlineStyle : IStyle
        {
            public StyleEnum<Align> alignItems { get; set; }
            public StyleEnum<Wrap> flexWrap { get; set; }
            public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
            public StyleEnum<TextAnchor> unityTextAlign { get; set; }
            public StyleLength marginLeft { get; set; }
            public StyleLength marginRight { get; set; }
            public StyleLength width { get; set; }
            public StyleLength fontSize { get; set; }
            public StyleEnum<DisplayStyle> display { get; set; }
        }

        /// <summary>The style in effect: the inline value, else the default.</summary>
        private sealed class ResolvedStyle : IResolvedStyle
        {
            private readonly VisualElement m_owner;
            public ResolvedStyle(VisualElement owner) { m_owner = owner; }
            public DisplayStyle display => m_owner.m_style.display.isSet ? m_owner.m_style.display.value : DisplayStyle.Flex;
        }

        // ---- Scheduled callbacks, run by the host's frames through RunScheduled. ----

        private static readonly List<ScheduledItem> s_scheduled = new List<ScheduledItem>();

        /// <summary>Advances the UI clock by elapsedMs and runs every callback that is due; a one-shot callback runs once.</summary>
        public static void RunScheduled(long elapsedMs)
        {
            foreach (ScheduledItem item in s_scheduled.ToList())
            {
                item.WaitedMs += elapsedMs;
                if (item.WaitedMs < item.IntervalMs) continue;
                item.WaitedMs = 0;
                if (item.IntervalMs < 0) s_scheduled.Remove(item);
                item.Callback();
            }
        }

        private sealed class Scheduler : IVisualElementScheduler
        {
            private readonly VisualElement m_owner;
            public Scheduler(VisualElement owner) { m_owner = owner; }
            public IVisualElementScheduledItem Execute(Action callback)
            {
                var item = new ScheduledItem { Owner = m_owner, Callback = callback, IntervalMs = -1 };
                s_scheduled.Add(item);
                return item;
            }
        }

        private sealed class ScheduledItem : IVisualElementScheduledItem
        {
            public VisualElement Owner;
            public Action Callback;
            /// <summary>Negative: run once on the next run.</summary>
            public long IntervalMs;
            public long WaitedMs;

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                IntervalMs = intervalMs;
                return this;
            }
        }
    }
}
