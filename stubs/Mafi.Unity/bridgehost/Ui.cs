// Stand-in for the host game's UI toolkit components and inspector widgets (namespaces Mafi.Unity.UiToolkit*, Mafi.Unity.Ui.Library*): components over UI elements that keep their values and callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.Ui;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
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
        public static Px px(this int v) => new Px(v);
        /// <summary>Typographic points: 4/3 pixel each.</summary>
        public static Px pt(this int v) => new Px(v * 4f / 3f);
    }

    public partial class UiComponent
    {
        public IVisualElementScheduler Schedule => RootElement.schedule;
        public bool IsVisible => RootElement.resolvedStyle.display != DisplayStyle.None;
        public void SetVisible(bool visible) => RootElement.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public static partial class UiComponentExtensions
    {
        public static T Width<T>(this T c, Px width) where T : UiComponent { c.RootElement.style.width = width.Value; return c; }
        public static T FontSize<T>(this T c, int size) where T : UiComponent { c.RootElement.style.fontSize = size; return c; }
        public static T MarginLeftRight<T>(this T c, Px margin) where T : UiComponent
        {
            c.RootElement.style.marginLeft = margin.Value;
            c.RootElement.style.marginRight = margin.Value;
            return c;
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    /// <summary>Children side by side, gap apart.</summary>
    public partial class Row : UiComponent
    {
        public Row() { }
        public Row(Px gap) { Gap = gap; }
        public Px Gap { get; }
    }

    public partial class Label : UiComponent
    {
        public Label(LocStrFormatted text) { Text = text; }
        public LocStrFormatted Text { get; private set; }
    }

    public sealed partial class ButtonStyle
    {
        public ButtonStyle(string name) { Name = name; }
        public string Name { get; }
    }

    public partial class Button : UiComponent
    {
        /// <summary>A button that shows its icon and no text.</summary>
        public static readonly ButtonStyle IconOnly = new ButtonStyle(nameof(IconOnly));
    }
}

namespace Mafi.Unity.Ui.Library
{
    /// <summary>Picks one product of the offered options, or clears the pick.</summary>
    public partial class SingleProductPickerUi : UiComponent
    {
        private readonly Func<IEnumerable<ProductProto>> m_options;
        private readonly Action<ProductProto> m_onSelected;
        private readonly Func<Option<ProductProto>> m_current;
        private readonly Action m_onCleared;

        public SingleProductPickerUi(Func<IEnumerable<ProductProto>> options, Action<ProductProto> onSelected,
            Func<Option<ProductProto>> current, Action onCleared, Func<ProductProto, LocStrFormatted> tooltip = null,
            bool showEmptyOption = false, bool isCompact = false)
        {
            m_options = options;
            m_onSelected = onSelected;
            m_current = current;
            m_onCleared = onCleared;
        }

        public IEnumerable<ProductProto> Options => m_options();
        public Option<ProductProto> Current => m_current();
        public void Select(ProductProto product) => m_onSelected(product);
        public void Clear() => m_onCleared?.Invoke();
    }

    /// <summary>Picks any number of products of the offered options: a click adds an unpicked product and removes a picked one.</summary>
    public partial class MultipleProductsPickerUi : UiComponent
    {
        private readonly Func<IEnumerable<ProductProto>> m_options;
        private readonly Func<IEnumerable<ProductProto>> m_selected;
        private readonly Action<ProductProto> m_onAdd;
        private readonly Action<ProductProto> m_onRemove;

        public MultipleProductsPickerUi(Func<IEnumerable<ProductProto>> options, Func<IEnumerable<ProductProto>> selected,
            Action<ProductProto> onAdd, Action<ProductProto> onRemove, LocStrFormatted label, ButtonStyle buttonStyle,
            bool showOptionsOnly, bool isCompact, bool isVertical)
        {
            m_options = options;
            m_selected = selected;
            m_onAdd = onAdd;
            m_onRemove = onRemove;
            LabelText = label;
        }

        public LocStrFormatted LabelText { get; }
        public IEnumerable<ProductProto> Options => m_options();
        public IEnumerable<ProductProto> Selected => m_selected();

        public void Click(ProductProto product)
        {
            if (m_selected().Contains(product)) m_onRemove(product);
            else m_onAdd(product);
        }
    }
}

namespace Mafi.Unity.Ui.Library.Inspectors
{
    /// <summary>A bar showing a buffer's quantity out of its capacity.</summary>
    public partial class BufferWithSlider : UiComponent
    {
        public BufferWithSlider(bool showImportSlider, bool showExportSlider) { }

        public Quantity Quantity { get; private set; }
        public Quantity Capacity { get; private set; }
        public bool FillsWidth { get; private set; }

        public BufferWithSlider Fill()
        {
            FillsWidth = true;
            return this;
        }

        public BufferWithSlider Values(Quantity quantity, Quantity capacity)
        {
            Quantity = quantity;
            Capacity = capacity;
            return this;
        }
    }

    /// <summary>The storage's inspector: a status panel and the stored product's bar, for the storage it shows.</summary>
    public partial class StorageInspector : BaseInspector<Storage>
    {
        private readonly BufferWithSlider m_buffer = new BufferWithSlider(true, true);

        public StorageInspector(UiContext context) : base(context)
        {
            AddPanelWithHeader(new UiToolkit.Library.Label(LocStrFormatted.Empty));
            AddPanelWithHeader(m_buffer);
            Schedule.Execute(Refresh).Every(100L);
        }

        public Storage Entity { get; set; }

        private void Refresh()
        {
            if (Entity != null) m_buffer.Values(Entity.CurrentQuantity, Entity.Capacity);
        }
    }
}
