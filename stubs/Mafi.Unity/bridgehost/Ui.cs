// Stand-in for the host game's storage inspector (namespace Mafi.Unity.Ui.Library.Inspectors) and whole pixel sizes (namespace Mafi.Unity.UiToolkit.Component).
using Mafi.Core.Buildings.Storages;
using Mafi.Localization;
using Mafi.Unity.Ui;

namespace Mafi.Unity.UiToolkit.Component
{
    public static partial class PxExtensions
    {
        public static Px px(this int v) => new Px(v);
    }
}

namespace Mafi.Unity.Ui.Library.Inspectors
{
    /// <summary>The inspector of storages: a status panel and the bar of the inspected storage's product.</summary>
    public partial class StorageInspector : BaseInspector<Storage>
    {
        private readonly BufferWithSlider m_buffer = new BufferWithSlider(true, true);

        public StorageInspector(UiContext context) : base(context)
        {
            AddPanelWithHeader(new UiToolkit.Library.Label(LocStrFormatted.Empty));
            AddPanelWithHeader(m_buffer);
            Schedule.Execute(Refresh).Every(100L);
        }

        private void Refresh()
        {
            if (Entity != null) m_buffer.Values(Entity.CurrentQuantity, Entity.Capacity);
        }
    }
}
