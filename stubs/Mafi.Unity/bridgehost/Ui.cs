// Stand-in for the host game's storage inspector (namespace Mafi.Unity.Ui.Library.Inspectors) and whole pixel sizes (namespace Mafi.Unity.UiToolkit.Component).
using System.Linq;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library;

namespace Mafi.Unity.UiToolkit.Component
{
    public static partial class PxExtensions
    {
        public static Px px(this int v) => new Px(v);
    }
}

namespace Mafi.Unity.Ui.Library.Inspectors
{
    /// <summary>The inspector of storages: a status panel, the storage panel with the picker of the storage's product
    /// and the bar of that product with its truck import and export sliders, and the cheat control that sets the storage's cheat mode.</summary>
    public partial class StorageInspector : BaseInspector<Storage>
    {
        private readonly BufferWithSlider m_buffer = new BufferWithSlider(true, true);
        private readonly SingleProductPickerUi m_picker;
        private readonly BufferSlider m_importSlider;
        private readonly BufferSlider m_exportSlider;

        public StorageInspector(UiContext context) : base(context)
        {
            AddPanelWithHeader(new UiToolkit.Library.Label(LocStrFormatted.Empty));
            m_picker = new SingleProductPickerUi(() => Entity == null ? Enumerable.Empty<ProductProto>() : Entity.Context.ProtosDb.All<ProductProto>().Where(Entity.IsProductSupported),
                product => { if (Entity.SetProduct(product)) OnActivated(); },
                () => Entity != null && Entity.Buffer.HasValue ? Option.Some(Entity.Buffer.Value.Product) : Option<ProductProto>.None,
                () => { Entity.ClearProduct(); OnActivated(); });
            AddPanelWithHeader(new LocStrFormatted("Storage"), m_picker, m_buffer);
            m_importSlider = m_buffer.AddTruckImportSlider().OnValueChanged(step => { if (Entity != null && Entity.Buffer.HasValue) Entity.Buffer.Value.SetImportStep(step); });
            m_exportSlider = m_buffer.AddTruckExportSlider().OnValueChanged(step => { if (Entity != null && Entity.Buffer.HasValue) Entity.Buffer.Value.SetExportStep(step); });
            CheatMode.SetOptions((Storage.StorageCheatMode[])System.Enum.GetValues(typeof(Storage.StorageCheatMode)));
            CheatMode.OnValueChanged((mode, _) => { if (Entity != null) Entity.CheatMode = mode; });
            TopLeftDisplays.Add(CheatMode);
            Schedule.Execute(Refresh).Every(100L);
        }

        public UiToolkit.Library.Dropdown<Storage.StorageCheatMode> CheatMode { get; } = new UiToolkit.Library.Dropdown<Storage.StorageCheatMode>(
            (mode, index, selected) => new UiToolkit.Library.Label(new LocStrFormatted(mode.ToString())));

        /// <summary>The controls show the storage's own cheat mode and its buffer's import and export levels.</summary>
        protected override void OnActivated()
        {
            CheatMode.SetValue(Entity.CheatMode, notify: false);
            bool hasBuffer = Entity.Buffer.HasValue;
            m_importSlider.Enabled = m_exportSlider.Enabled = hasBuffer;
            BufferWithSlider.UpdateImportExportSlidersHelper(m_importSlider, m_exportSlider, Option<BufferSlider>.None, Option<BufferSlider>.None,
                hasBuffer, Entity.Capacity, hasBuffer ? Entity.Buffer.Value.ImportUntilPercent : Percent.Zero,
                hasBuffer ? Entity.Buffer.Value.ExportFromPercent : Percent.Hundred, Percent.Zero, Percent.Hundred);
        }

        private void Refresh()
        {
            if (Entity != null) m_buffer.Values(Entity.CurrentQuantity, Entity.Capacity);
        }
    }
}
