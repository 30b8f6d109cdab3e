// Stand-in for UnityEngine's UI elements (namespace UnityEngine.UIElements): inserting children, margins and font size, and callbacks scheduled on an element.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public sealed partial class InlineStyle
    {
        public StyleLength marginLeft;
        public StyleLength fontSize;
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
        public IVisualElementScheduler schedule => new Scheduler(this);

        public void Insert(int index, VisualElement child)
        {
            child.parent?.Remove(child);
            m_children.Insert(index, child);
            child.parent = this;
        }

        // ---- Scheduled callbacks, run by the host's frames through RunScheduled. ----

        private static readonly List<ScheduledItem> s_scheduled = new List<ScheduledItem>();

        /// <summary>Advances the UI clock by elapsedMs and runs every callback that is due; a callback without Every runs once.</summary>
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
