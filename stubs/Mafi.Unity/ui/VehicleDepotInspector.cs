// Stand-in for the host's vehicle depot and vehicle inspectors: the player queues the vehicles a depot builds, quick-builds the current one and sends a vehicle to be replaced (upgraded) at a depot.
using System;
using System.Linq;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Localization;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace Mafi.Unity.Ui.Inspectors
{
    /// <summary>
    /// Inspector of vehicle depots: a build button for each vehicle the depot's proto lists, a
    /// quick-build button, and a replace list that, when opened, shows the vehicles the depot
    /// accepts for upgrade; a click on one queues its replacement.
    /// </summary>
    internal partial class VehicleDepotInspector : BaseInspector<VehicleDepotBase>
    {
        private readonly IVehiclesManager m_vehicles;
        private readonly UiComponent m_buildButtons = new UiComponent();
        private readonly UiComponent m_replaceOptions = new UiComponent();

        public VehicleDepotInspector(UiContext context, IVehiclesManager vehicles) : base(context)
        {
            m_vehicles = vehicles;
            AddPanelWithHeader(new LocStrFormatted("Build vehicles"), m_buildButtons, button("Quick build", () => Entity.TryQuickBuildCurrentVehicle()));
            AddPanelWithHeader(new LocStrFormatted("Replace a vehicle"), button("Choose a vehicle", listReplaceable), m_replaceOptions);
        }

        protected override void OnActivated()
        {
            m_buildButtons.Clear();
            m_replaceOptions.Clear();
            foreach (Proto vehicle in Entity.Prototype.BuildableEntities)
                m_buildButtons.Add(button(vehicle.Strings.Name.TranslatedString, () => Entity.AddVehicleToBuildQueue(vehicle)));
        }

        private void listReplaceable()
        {
            m_replaceOptions.Clear();
            foreach (Vehicle vehicle in m_vehicles.AllVehicles.Where(Entity.CanAcceptForUpgrade).ToList())
                m_replaceOptions.Add(button($"{vehicle.Prototype.Strings.Name.TranslatedString} #{vehicle.Id.Value}", () =>
                {
                    m_replaceOptions.Clear();
                    Entity.TryAddVehicleToReplaceQueue(vehicle);
                }));
        }

        internal static Label button(string text, Action onClick)
        {
            var button = new Label(new LocStrFormatted(text));
            button.RootElement.RegisterCallback<ClickEvent>(_ => onClick());
            return button;
        }
    }

    /// <summary>
    /// Inspector of vehicles: an upgrade button that asks the depots, nearest first, whether they
    /// accept the vehicle for upgrade, and queues its replacement at the first that does.
    /// </summary>
    internal partial class VehicleInspector : BaseInspector<Vehicle>
    {
        public VehicleInspector(UiContext context, IEntitiesManager entities) : base(context)
        {
            AddPanelWithHeader(new LocStrFormatted("Vehicle"), VehicleDepotInspector.button("Upgrade", () =>
                entities.GetAllEntitiesOfType<VehicleDepotBase>().OrderBy(d => d.Position2f.DistanceTo(Entity.Position2f))
                    .FirstOrDefault(d => d.CanAcceptForUpgrade(Entity))?.TryAddVehicleToReplaceQueue(Entity)));
        }
    }
}
