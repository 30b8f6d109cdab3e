// Stand-in for the host's UI toolkit controls (Mafi.Unity.UiToolkit.Library, Mafi.Unity.Ui.Library): sizes in pixels, fluent styling, schedules, labels, sliders, toggles, dropdowns, icons and progress bars.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Component
{
    /// <summary>A length in pixels.</summary>
    public readonly partial struct Px
    {
        public readonly float Value;
        public Px(float value) { Value = value; }
    }

    public static partial class PxExtensions
    {
        public static Px Px(this int v) => new Px(v);
        public static Px Px(this float v) => new Px(v);
        public static Px px(this float v) => new Px(v);
    }

    /// <summary>Fluent styling shared by every component; each call returns the component.</summary>
    public static partial class UiComponentExtensions
    {
        public static T Tooltip<T>(this T c, LocStrFormatted tooltip) where T : UiComponent { c.TooltipText = tooltip; return c; }
        public static T Width<T>(this T c, Px width) where T : UiComponent { c.RootElement.style.width = width.Value; return c; }
        public static T Height<T>(this T c, Px height) where T : UiComponent { c.RootElement.style.height = height.Value; return c; }
        public static T MinWidth<T>(this T c, Px width) where T : UiComponent { c.RootElement.style.minWidth = width.Value; return c; }
        public static T Visible<T>(this T c, bool visible) where T : UiComponent
        {
            c.RootElement.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            return c;
        }
        public static T AlignItemsCenter<T>(this T c) where T : UiComponent { c.RootElement.style.alignItems = Align.Center; return c; }

        /// <summary>Takes the element out of the flow and places it by the sides given.</summary>
        public static T AbsolutePosition<T>(this T c, Px? top = null, Px? right = null, Px? bottom = null, Px? left = null) where T : UiComponent
        {
            InlineStyle s = c.RootElement.style;
            s.position = Position.Absolute;
            if (top.HasValue) s.top = top.Value.Value;
            if (right.HasValue) s.right = right.Value.Value;
            if (bottom.HasValue) s.bottom = bottom.Value.Value;
            if (left.HasValue) s.left = left.Value.Value;
            return c;
        }
    }

    public partial class UiComponent
    {
        public LocStrFormatted TooltipText { get; set; }
        /// <summary>Runs work later or repeatedly while the component is in a panel (see RuntimePanel.Update).</summary>
        public IVisualElementScheduler Schedule => RootElement.schedule;
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public partial class Row
    {
        public Row() { }
        /// <summary>Children laid out side by side with the gap between them.</summary>
        public Row(Px gap) { Gap = gap; }
        public Px Gap { get; }
    }

    /// <summary>A line of text; its root is a text element holding the text.</summary>
    public partial class Label : UiComponent
    {
        public enum InfoIconPos { Left, Right }

        public Label(LocStrFormatted text) : base(new UnityEngine.UIElements.Label()) { Value(text); }

        public string Text => ((TextElement)RootElement).text;
        public int FontSizeValue { get; private set; }
        public InfoIconPos? InfoIcon { get; private set; }

        public Label Value(LocStrFormatted text) { ((TextElement)RootElement).text = text.Value; return this; }
        public Label FontSize(int size) { FontSizeValue = size; return this; }
        public Label InfoIconPosition(InfoIconPos pos) { InfoIcon = pos; return this; }
    }

    /// <summary>A value within a range; a change of value runs the change callbacks with the old and new value.</summary>
    public partial class Slider : UiComponent
    {
        private readonly List<Action<float, float>> m_onChanged = new List<Action<float, float>>();
        private Option<Func<Percent, LocStrFormatted>> m_formatter;
        private readonly Mafi.Unity.UiToolkit.Library.Label m_valueLabel = new Mafi.Unity.UiToolkit.Library.Label(LocStrFormatted.Empty);

        public Slider() { Add(m_valueLabel); }

        public float Min { get; private set; }
        public float Max { get; private set; } = 1f;
        public float CurrentValue { get; private set; }
        public LocStrFormatted LabelText { get; private set; }

        public Slider Range(float min, float max)
        {
            Min = min;
            Max = max;
            Value(CurrentValue, animate: false);
            return this;
        }

        public Slider Label(LocStrFormatted label) { LabelText = label; return this; }

        /// <summary>Shows the value, given as a share of the range, through the formatter.</summary>
        public Slider ValueFormatter(Option<Func<Percent, LocStrFormatted>> formatter) { m_formatter = formatter; updateText(); return this; }

        public Slider Value(float value, bool animate = true)
        {
            float old = CurrentValue;
            CurrentValue = Math.Clamp(value, Min, Max);
            updateText();
            if (old != CurrentValue)
                foreach (Action<float, float> a in m_onChanged.ToArray()) a(old, CurrentValue);
            return this;
        }

        public Slider OnValueChanged(Action<float, float> callback) { m_onChanged.Add(callback); return this; }

        private void updateText()
        {
            float share = Max > Min ? (CurrentValue - Min) / (Max - Min) : 0f;
            m_valueLabel.Value(m_formatter.HasValue ? m_formatter.Value(Percent.FromFloat(share)) : new LocStrFormatted(CurrentValue.ToString()));
        }
    }

    /// <summary>An on/off switch; a change runs the change callbacks.</summary>
    public partial class Toggle : UiComponent
    {
        private readonly List<Action<bool>> m_onChanged = new List<Action<bool>>();
        public Toggle(bool markdown = false) { }
        public bool IsOn { get; private set; }

        public Toggle Value(bool value)
        {
            if (IsOn == value) return this;
            IsOn = value;
            foreach (Action<bool> a in m_onChanged.ToArray()) a(value);
            return this;
        }

        public Toggle OnValueChanged(Action<bool> callback) { m_onChanged.Add(callback); return this; }
    }

    /// <summary>A choice among options, each shown by the component the factory makes for it.</summary>
    public partial class Dropdown<T> : UiComponent
    {
        private readonly Func<T, int, bool, UiComponent> m_optionFactory;
        private readonly List<Action<T, int>> m_onChanged = new List<Action<T, int>>();
        private readonly List<T> m_options = new List<T>();
        private readonly UiComponent m_shown = new UiComponent();

        public Dropdown(Func<T, int, bool, UiComponent> optionFactory) { m_optionFactory = optionFactory; Add(m_shown); }

        public IReadOnlyList<T> Options => m_options;
        public int SelectedIndex { get; private set; } = -1;

        public Dropdown<T> SetOptions(IEnumerable<T> options)
        {
            m_options.Clear();
            m_options.AddRange(options);
            SelectedIndex = m_options.Count > 0 ? 0 : -1;
            showSelected();
            return this;
        }

        /// <summary>Selects the value when it is an option; with notify the change callbacks run.</summary>
        public Dropdown<T> SetValue(T value, bool notify = true)
        {
            int index = m_options.IndexOf(value);
            if (index < 0 || index == SelectedIndex) return this;
            SelectedIndex = index;
            showSelected();
            if (notify)
                foreach (Action<T, int> a in m_onChanged.ToArray()) a(value, index);
            return this;
        }

        public Dropdown<T> OnValueChanged(Action<T, int> callback) { m_onChanged.Add(callback); return this; }

        private void showSelected()
        {
            m_shown.Clear();
            if (SelectedIndex >= 0) m_shown.Add(m_optionFactory(m_options[SelectedIndex], SelectedIndex, false));
        }
    }

    /// <summary>The icon of a proto.</summary>
    public partial class Icon : UiComponent
    {
        public Icon(IProto proto, bool markedAsNew = false, bool shortTooltip = false) { Proto = proto; }
        public IProto Proto { get; }
    }
}

namespace Mafi.Unity.Ui.Library
{
    /// <summary>A number beside an icon (workers, power...).</summary>
    public partial class DisplayWithIcon : UiComponent
    {
        public DisplayWithIcon(string iconPath) { IconPath = iconPath; }
        public string IconPath { get; }
        public int ShownValue { get; private set; }
        public DisplayWithIcon Value(int value) { ShownValue = value; return this; }
    }

    /// <summary>A bar filled to a share; the fill is the m_bar component, its width the share in percent.</summary>
    public partial class ProgressBar : UiComponent
    {
        private readonly UiComponent m_bar = new UiComponent();
        public ProgressBar() { Add(m_bar); }
        public Percent CurrentValue { get; private set; }

        public ProgressBar Value(Percent value)
        {
            CurrentValue = value.Clamp0To100();
            m_bar.RootElement.style.width = CurrentValue.ToFloat() * 100f;
            return this;
        }
    }
}
