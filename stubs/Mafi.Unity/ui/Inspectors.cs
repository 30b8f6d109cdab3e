// Stand-in for the host's inspectors and popups (Mafi.Unity.Ui*): the UI context, the inspectors manager, the base entity inspector, the mine tower, bridge and zipper inspectors, buffer displays and sliders, proto popups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;

namespace Mafi.Unity.Ui
{
    public partial class UiContext { }

    /// <summary>An inspector that shows one entity at a time.</summary>
    public partial interface IEntityInspector
    {
        bool IsActive { get; }
        IEntity EntityUntyped { get; }
        void Activate(IEntity entity);
        void Deactivate();
    }

    /// <summary>A sound the UI plays; counts its plays.</summary>
    public partial class UiSound
    {
        public int PlayCount { get; private set; }
        public void Play() => PlayCount++;
    }

    /// <summary>Opens the inspector registered for a clicked entity's type and closes the one open before;
    /// an open inspector lives under the UI root's inspectors layer.</summary>
    public partial class InspectorsManager
    {
        private readonly Mafi.Unity.UiToolkit.UiRoot m_uiRoot;
        public InspectorsManager(Mafi.Unity.UiToolkit.UiRoot uiRoot) { m_uiRoot = uiRoot; }

        private readonly Dictionary<Type, IEntityInspector> m_inspectorsByEntityType = new Dictionary<Type, IEntityInspector>();
        private readonly List<IEntityInspector> m_existingInstances = new List<IEntityInspector>();
        private readonly UiSound m_inspectorClickSound = new UiSound();

        public Option<IEntityInspector> ActiveInspector { get; private set; }

        public void RegisterInspector(Type entityType, IEntityInspector inspector) => m_inspectorsByEntityType[entityType] = inspector;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryActivateFor(IEntity entity, out IEntityInspector inspector)
        {
            inspector = null;
            for (Type t = entity?.GetType(); t != null && inspector == null; t = t.BaseType)
                m_inspectorsByEntityType.TryGetValue(t, out inspector);
            if (inspector == null) return false;
            if (!m_existingInstances.Contains(inspector)) m_existingInstances.Add(inspector);
            if (!(inspector.IsActive && inspector.EntityUntyped == entity)) inspector.Activate(entity);
            m_inspectorClickSound.Play();
            return true;
        }

        /// <summary>What the host does after a TryActivateFor: the inspector shown is the active one, under the UI root.</summary>
        public bool Inspect(IEntity entity)
        {
            if (!TryActivateFor(entity, out IEntityInspector inspector)) return false;
            foreach (IEntityInspector other in m_existingInstances)
                if (other != inspector && other.IsActive) close(other);
            if (inspector is UiComponent shown && shown.Parent == null)
                m_uiRoot.AddComponent(shown, Mafi.Unity.UiToolkit.UiLayer.INSPECTORS);
            ActiveInspector = Option.Some(inspector);
            return true;
        }

        /// <summary>A closed inspector leaves the UI root.</summary>
        private static void close(IEntityInspector inspector)
        {
            inspector.Deactivate();
            if (inspector is UiComponent shown) shown.Parent?.Remove(shown);
        }
    }
}

namespace Mafi.Unity.Ui.Library.Inspectors
{
    using Mafi.Unity.Ui;

    /// <summary>An inspector of entities of type T: a column of header panels.</summary>
    public abstract partial class BaseInspector<T> : UiComponent, IEntityInspector where T : class, IEntity
    {
        public bool IsActive { get; private set; }
        protected T Entity { get; private set; }
        public IEntity EntityUntyped => Entity;
        /// <summary>Small displays above the panels (power, workers...).</summary>
        protected UiComponent TopLeftDisplays { get; } = new Row();

        public void Activate(IEntity entity)
        {
            Entity = entity as T;
            IsActive = true;
            RootElement.style.display = DisplayStyle.Flex;
            ShowPaused();
            ShowLogisticsToggles();
            OnActivated();
        }

        public void Deactivate()
        {
            IsActive = false;
            Entity = null;
            RootElement.style.display = DisplayStyle.None;
            OnDeactivated();
        }

        protected virtual void OnActivated() { }
        protected virtual void OnDeactivated() { }

        /// <summary>Collapsed state of observed panels, per inspector type and panel index.</summary>
        private static readonly Dictionary<string, bool> s_collapsedPanels = new Dictionary<string, bool>();
        private readonly List<PanelWithHeader> m_panels = new List<PanelWithHeader>();
        protected UiContext Context { get; }

        protected BaseInspector(UiContext context)
        {
            Context = context;
            Add(TopLeftDisplays);
            AddPauseToggle();
            AddLogisticsToggles();
            RootElement.style.display = DisplayStyle.None;
        }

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
        private readonly VehicleAssignerUi m_vehicles = new VehicleAssignerUi();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MineTowerInspector(UiContext context) : base(context)
        {
            AddPanelWithHeader(new UiComponent());
            AddPanelWithHeader(new LocStrFormatted("Assigned vehicles"), m_vehicles);
            AddPanelWithHeader(new LocStrFormatted("Mining speed"), new UiComponent());
        }

        protected override void OnActivated() => m_vehicles.SetOwner(Entity);
    }

    /// <summary>The products in a buffer with their quantities against its capacity.</summary>
    public partial class BufferWithMultipleProductsUi : UiComponent
    {
        public BufferWithMultipleProductsUi(bool showCapacity) { ShowsCapacity = showCapacity; }
        public bool ShowsCapacity { get; }
        public IReadOnlyList<ProductQuantity> Products { get; private set; } = Array.Empty<ProductQuantity>();
        public Quantity Capacity { get; private set; }

        public void SetProducts(Lyst<ProductQuantity> products, Quantity capacity)
        {
            Products = products.ToArray();
            Capacity = capacity;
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

namespace Mafi.Unity.Ui.Inspectors
{
    using Mafi.Collections.ImmutableCollections;
    using Mafi.Core.Factory.Zippers;
    using Mafi.Unity.Ui;
    using Mafi.Unity.Ui.Library.Inspectors;
    using UnityEngine;

    /// <summary>Inspector of bridges: the bridge's state panel.</summary>
    internal partial class BridgeInspector : BaseInspector<IEntity>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BridgeInspector(UiContext context) : base(context)
        {
            AddPanelWithHeader(new LocStrFormatted("Bridge"), new UiComponent());
        }
    }

    /// <summary>Inspector of zippers: a view of the zipper from its own camera, which draws what stands in the world
    /// into the view's texture (MAX_POS in size), with each port's number placed over the port in that view, kept in
    /// place by RenderUpdate on every panel update.</summary>
    internal partial class ZipperInspector : BaseInspector<Zipper>
    {
        private static readonly Vector2 MAX_POS = new Vector2(420f, 420f);
        private const float VIEW_DISTANCE = 30f;
        private readonly UnityEngine.Camera m_zipperViewCamera;
        private ImmutableArray<UiComponent> m_portNumberPanels = ImmutableArray<UiComponent>.Empty;
        private readonly UiComponent m_portsView = new UiComponent();

        public ZipperInspector(UiContext context) : base(context)
        {
            m_zipperViewCamera = new GameObject("Zipper view camera").AddComponent<UnityEngine.Camera>();
            m_zipperViewCamera.targetTexture = new RenderTexture((int)MAX_POS.x, (int)MAX_POS.y, 16);
            m_zipperViewCamera.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
            AddPanelWithHeader(new LocStrFormatted("Ports"), m_portsView);
            Schedule.Execute(RenderUpdate).Every(1);
        }

        protected override void OnActivated()
        {
            m_portsView.Clear();
            var panels = new UiComponent[Entity?.Ports.Length ?? 0];
            for (int i = 0; i < panels.Length; i++)
                m_portsView.Add(panels[i] = new Mafi.Unity.UiToolkit.Library.Label(new LocStrFormatted((i + 1).ToString())));
            m_portNumberPanels = ImmutableArray.Create(panels);
        }

        /// <summary>Aims the camera at the zipper and puts each port's number over its port, kept within MAX_POS.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderUpdate()
        {
            if (Entity == null || Entity.Ports.Length == 0) return;
            Vector3 center = Vector3.zero;
            for (int i = 0; i < Entity.Ports.Length; i++) center += Entity.Ports[i].ExpectedConnectedPortCoord.ToCenterVector3();
            center /= Entity.Ports.Length;
            m_zipperViewCamera.transform.localPosition = center - m_zipperViewCamera.transform.forward * VIEW_DISTANCE;
            for (int i = 0; i < m_portNumberPanels.Length && i < Entity.Ports.Length; i++)
            {
                Vector2 screen = m_zipperViewCamera.WorldToScreenPoint(Entity.Ports[i].ExpectedConnectedPortCoord.ToCenterVector3());
                screen = Vector2.Max(Vector2.zero, Vector2.Min(screen, MAX_POS));
                m_portNumberPanels[i].AbsolutePosition(bottom: new Px(Mathf.RoundToInt(screen.y)), left: new Px(Mathf.RoundToInt(screen.x)));
            }
        }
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
