// Stand-in for the host's inspector controls that act on the inspected building (Mafi.Unity.Ui.Library.Inspectors): the pause toggle and the vehicle assigner.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using ClickEvent = UnityEngine.UIElements.ClickEvent;

namespace Mafi.Unity.Ui.Library.Inspectors
{
    public abstract partial class BaseInspector<T>
    {
        /// <summary>Pauses the inspected building while on; shown for buildings only.</summary>
        public Toggle PauseToggle { get; } = new Toggle().Tooltip(new LocStrFormatted("Pause"));

        private void AddPauseToggle()
        {
            Add(PauseToggle);
            PauseToggle.OnValueChanged(paused => { if (Entity is StaticEntity building) building.IsPaused = paused; });
        }

        /// <summary>The toggle shows the newly inspected building's own state.</summary>
        private void ShowPaused() => PauseToggle.Visible(Entity is StaticEntity).SetValueWithoutNotify(Entity is StaticEntity building && building.IsPaused);
    }

    /// <summary>
    /// A row per vehicle assigned to the building, a click on a row unassigns that vehicle; a click
    /// on the assign button lists the free excavators and trucks, and a click on one assigns it.
    /// </summary>
    public partial class VehicleAssignerUi
    {
        private IEntity m_owner;
        public UiComponent AssignedVehicles { get; } = new UiComponent();
        public UiComponent AssignButton { get; } = new UiComponent();
        public UiComponent FreeVehicles { get; } = new UiComponent();

        public VehicleAssignerUi()
        {
            Add(AssignedVehicles, AssignButton, FreeVehicles);
            AssignButton.RootElement.RegisterCallback<ClickEvent>(_ => ListFree());
        }

        /// <summary>The building whose vehicles are shown.</summary>
        public void SetOwner(IEntity owner)
        {
            m_owner = owner;
            FreeVehicles.Clear();
            ListAssigned();
        }

        private IEnumerable<Vehicle> Vehicles => (m_owner as Entity)?.Context?.EntitiesManager.GetAllEntitiesOfType<Vehicle>() ?? Enumerable.Empty<Vehicle>();

        private void ListAssigned()
        {
            AssignedVehicles.Clear();
            foreach (Vehicle vehicle in Vehicles.Where(v => v.AssignedTo.HasValue && v.AssignedTo.Value == m_owner))
                AssignedVehicles.Add(Row(vehicle, vehicle.Unassign));
        }

        private void ListFree()
        {
            FreeVehicles.Clear();
            foreach (Vehicle vehicle in Vehicles.Where(v => !v.AssignedTo.HasValue && (v is Excavator || v is Truck)))
                FreeVehicles.Add(Row(vehicle, () => { vehicle.AssignTo(m_owner); FreeVehicles.Clear(); }));
        }

        private UiComponent Row(Vehicle vehicle, Action onClick) =>
            Mafi.Unity.Ui.Inspectors.VehicleDepotInspector.button(vehicle.GetTitle() + " #" + vehicle.Id.Value, () => { onClick(); ListAssigned(); });
    }
}
