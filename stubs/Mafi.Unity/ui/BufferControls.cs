// Stand-in for the host's buffer and product-picker controls of inspectors (Mafi.Unity.Ui.Library*): buffer bars with threshold sliders, single and multiple product pickers, buttons and point sizes.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Component
{
    /// <summary>A length in points.</summary>
    public readonly partial struct Pt
    {
        public readonly float Value;
        public Pt(float value) { Value = value; }
    }

    public static partial class PxExtensions
    {
        public static Pt pt(this int v) => new Pt(v);
    }

    public static partial class UiComponentExtensions
    {
        public static T MarginLeftRight<T>(this T c, Pt margin) where T : UiComponent
        {
            c.RootElement.style.marginLeft = margin.Value;
            c.RootElement.style.marginRight = margin.Value;
            return c;
        }
    }

    public partial class UiComponent
    {
        public void SetVisible(bool visible) => this.Visible(visible);
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public sealed partial class ButtonStyle
    {
        public readonly string Name;
        public ButtonStyle(string name) { Name = name; }
    }

    public partial class Button : UiComponent
    {
        public static readonly ButtonStyle IconOnly = new ButtonStyle("IconOnly");
    }
}

namespace Mafi.Unity.Ui.Library
{
    using Mafi.Unity.UiToolkit.Library;

    /// <summary>Picks one product among the options; selecting or clearing runs the callbacks. A click on
    /// it opens a floating column of the options (blocking hover floaters elsewhere); a click on an
    /// option picks it and closes the column; a click on its clear button clears the pick.</summary>
    public partial class SingleProductPickerUi : UiComponent
    {
        private readonly Func<IEnumerable<ProductProto>> m_options;
        private readonly Action<ProductProto> m_onSelect;
        private readonly Func<Option<ProductProto>> m_current;
        private readonly Action m_onClear;

        public SingleProductPickerUi(Func<IEnumerable<ProductProto>> options, Action<ProductProto> onSelect,
            Func<Option<ProductProto>> current, Action onClear, Func<ProductProto, LocStrFormatted> tooltip = null,
            bool showEmptyOption = false, bool compact = false)
        {
            m_options = options;
            m_onSelect = onSelect;
            m_current = current;
            m_onClear = onClear;
            Add(OpenButton, ClearButton);
            OpenButton.RootElement.RegisterCallback<ClickEvent>(_ => open());
            ClearButton.RootElement.RegisterCallback<ClickEvent>(_ => m_onClear());
        }

        public UiComponent OpenButton { get; } = new UiComponent();
        public UiComponent ClearButton { get; } = new UiComponent();
        /// <summary>The column of options, under the UI root once opened.</summary>
        public FloatingPanel.FloatingColumn OptionsColumn { get; } = new FloatingPanel.FloatingColumn { BlocksNewFloatersShownOnHover = true };
        public IEnumerable<ProductProto> Options => m_options();
        public Option<ProductProto> Current => m_current();

        /// <summary>The player's pick: only an offered product is taken.</summary>
        public bool Select(ProductProto product)
        {
            if (!m_options().Contains(product)) return false;
            m_onSelect(product);
            return true;
        }

        private void open()
        {
            if (OptionsColumn.Parent == null) Root.ValueOrNull?.AddComponent(OptionsColumn, UiLayer.FLOATERS);
            OptionsColumn.Clear();
            foreach (ProductProto product in m_options())
            {
                var option = new Icon(product);
                option.RootElement.RegisterCallback<ClickEvent>(_ => { close(); Select(product); });
                OptionsColumn.Add(option);
            }
            OptionsColumn.IsOpen = true;
            OptionsColumn.Visible(true);
        }

        private void close()
        {
            OptionsColumn.IsOpen = false;
            OptionsColumn.Visible(false);
        }
    }

    /// <summary>Picks any number of products among the options; adding or removing runs the callbacks.</summary>
    public partial class MultipleProductsPickerUi : UiComponent
    {
        private readonly Func<IEnumerable<ProductProto>> m_options;
        private readonly Func<IEnumerable<ProductProto>> m_current;
        private readonly Action<ProductProto> m_onAdd;
        private readonly Action<ProductProto> m_onRemove;

        public MultipleProductsPickerUi(Func<IEnumerable<ProductProto>> options, Func<IEnumerable<ProductProto>> current,
            Action<ProductProto> onAdd, Action<ProductProto> onRemove, LocStrFormatted title, ButtonStyle buttonStyle,
            bool showIcons = true, bool compact = true, bool allowEmpty = false)
        {
            m_options = options;
            m_current = current;
            m_onAdd = onAdd;
            m_onRemove = onRemove;
            Title = title;
        }

        public LocStrFormatted Title { get; }
        public IEnumerable<ProductProto> Options => m_options();
        public IEnumerable<ProductProto> Current => m_current();

        /// <summary>The player's toggle of a product: an offered one not picked is added, a picked one removed.</summary>
        public void Toggle(ProductProto product)
        {
            if (m_current().Contains(product)) m_onRemove(product);
            else if (m_options().Contains(product)) m_onAdd(product);
        }
    }
}

namespace Mafi.Unity.Ui.Library.Inspectors
{
    using Mafi.Unity.UiToolkit.Library;

    public partial class BufferSlider
    {
        private const int MAX_STEP = 10;
        private readonly List<Action<int>> m_onChanged = new List<Action<int>>();

        public Option<BufferSlider> OppositeSlider { get; set; }
        public bool Enabled { get => RootElement.enabledSelf; set => RootElement.SetEnabled(value); }
        /// <summary>The threshold in tenths of the buffer, 0 to 10.</summary>
        public int Step { get; private set; }

        public BufferSlider OnValueChanged(Action<int> callback) { m_onChanged.Add(callback); return this; }

        /// <summary>The player drags the enabled slider to a step: it moves there and runs the change callbacks.</summary>
        public void Drag(int step)
        {
            if (!Enabled) return;
            int old = Step;
            Step = Math.Clamp(step, 0, MAX_STEP);
            if (Step != old)
                foreach (Action<int> a in m_onChanged.ToArray()) a(Step);
        }


        internal void SetPercentWithoutNotify(Percent p) => Step = Math.Clamp((int)Math.Round(p.ToFloat() * MAX_STEP), 0, MAX_STEP);
    }

    /// <summary>A buffer's fill bar with its threshold sliders.</summary>
    public partial class BufferWithSlider : UiComponent
    {
        public BufferWithSlider(bool showTitle, bool showCapacity) { }

        public Quantity Quantity { get; private set; }
        public Quantity Capacity { get; private set; }

        public BufferSlider AddTransportsFromSlider() => addSlider();
        public BufferSlider AddTransportsUntilSlider() => addSlider();
        public BufferSlider AddTruckImportSlider() => addSlider();
        public BufferSlider AddTruckExportSlider() => addSlider();

        /// <summary>Takes the free width of its row.</summary>
        public BufferWithSlider Fill() { RootElement.style.flexGrow = 1f; return this; }

        public BufferWithSlider Values(Quantity quantity, Quantity capacity)
        {
            Quantity = quantity;
            Capacity = capacity;
            return this;
        }

        /// <summary>Puts the sliders at the buffer's thresholds without running their callbacks.</summary>
        public static void UpdateImportExportSlidersHelper(BufferSlider importSlider, BufferSlider exportSlider,
            Option<BufferSlider> transportFromSlider, Option<BufferSlider> transportUntilSlider, bool hasProduct,
            Quantity capacity, Percent importUntil, Percent exportFrom, Percent transportFrom, Percent transportUntil)
        {
            importSlider.SetPercentWithoutNotify(importUntil);
            exportSlider.SetPercentWithoutNotify(exportFrom);
            transportFromSlider.ValueOrNull?.SetPercentWithoutNotify(transportFrom);
            transportUntilSlider.ValueOrNull?.SetPercentWithoutNotify(transportUntil);
        }

        private BufferSlider addSlider()
        {
            var slider = new BufferSlider();
            Add(slider);
            return slider;
        }
    }
}
