// Stand-in for the host's inspectors and popups (Mafi.Unity.Ui*): the UI context, the base entity inspector, the mine tower inspector, buffer sliders and proto popups.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;

namespace Mafi.Unity.Ui
{
    public partial class UiContext { }
}

namespace Mafi.Unity.Ui.Library.Inspectors
{
    using Mafi.Unity.Ui;

    /// <summary>An inspector of entities of type T: a column of header panels.</summary>
    public abstract partial class BaseInspector<T> : UiComponent where T : class
    {
        /// <summary>Collapsed state of observed panels, per inspector type and panel index.</summary>
        private static readonly Dictionary<string, bool> s_collapsedPanels = new Dictionary<string, bool>();
        private readonly List<PanelWithHeader> m_panels = new List<PanelWithHeader>();
        protected UiContext Context { get; }

        protected BaseInspector(UiContext context) { Context = context; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected PanelWithHeader AddPanelWithHeader(params UiComponent[] children) => addPanel(null, children);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected PanelWithHeader AddPanelWithHeader(LocStrFormatted title, params UiComponent[] children) => addPanel(title, children);

        private PanelWithHeader addPanel(LocStrFormatted? title, UiComponent[] children)
        {
            var panel = new PanelWithHeader(children);
            if (title.HasValue) panel.Title(title.Value);
            m_panels.Add(panel);
            Add(panel);
            ObservePanelCollapsed(panel);
            return panel;
        }

        /// <summary>Restores the panel's remembered collapsed state and remembers its changes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ObservePanelCollapsed(PanelWithHeader panel)
        {
            string key = GetType().FullName + "#" + m_panels.IndexOf(panel);
            if (s_collapsedPanels.TryGetValue(key, out bool collapsed))
                panel.Collapsed(collapsed);
            panel.OnCollapsedChanged(c => s_collapsedPanels[key] = c);
        }
    }

    /// <summary>Lists and assigns the vehicles of a building.</summary>
    public partial class VehicleAssignerUi : UiComponent { }

    /// <summary>Inspector of mine towers: status, assigned vehicles and mining speed.</summary>
    public partial class MineTowerInspector : BaseInspector<Mafi.Core.Entities.IEntity>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MineTowerInspector(UiContext context) : base(context)
        {
            AddPanelWithHeader(new UiComponent());
            AddPanelWithHeader(new LocStrFormatted("Assigned vehicles"), new VehicleAssignerUi());
            AddPanelWithHeader(new LocStrFormatted("Mining speed"), new UiComponent());
        }
    }

    /// <summary>A buffer's fill slider; hovering it shows its details.</summary>
    public partial class BufferSlider : UiComponent
    {
        public bool IsHoverInfoShown { get; private set; }

        public BufferSlider()
        {
            RootElement.RegisterCallback<MouseEnterEvent>(onMouseEnter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onMouseEnter(MouseEnterEvent evt) => IsHoverInfoShown = true;
    }
}

namespace Mafi.Unity.Ui.ProtoPopups
{
    /// <summary>The popup describing a proto; one row lists the trucks that can serve it.</summary>
    public partial class ProtoPopup : UiComponent
    {
        private readonly Row m_supportedTrucks = new Row();

        public ProtoPopup() { Add(m_supportedTrucks); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSupportedTrucks(IEnumerable<Proto> trucks)
        {
            m_supportedTrucks.Clear();
            foreach (Proto truck in trucks)
            {
                var icon = new UiComponent();
                icon.RootElement.name = truck.Id.Value;
                m_supportedTrucks.Add(icon);
            }
        }
    }
}
