// Stand-in for the host's logistics toggles in inspectors (namespace Mafi.Unity.Ui.Library.Inspectors): the player lets vehicles bring goods to the inspected building and take goods from it, or not.
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Unity.UiToolkit.Component;
using Toggle = Mafi.Unity.UiToolkit.Library.Toggle;

namespace Mafi.Unity.Ui.Library.Inspectors
{
    public abstract partial class BaseInspector<T>
    {
        /// <summary>On: vehicles may bring goods to the building. Shown for a building with logistics switches.</summary>
        public Toggle LogisticsInputToggle { get; } = new Toggle();
        /// <summary>On: vehicles may take goods from the building.</summary>
        public Toggle LogisticsOutputToggle { get; } = new Toggle();

        private void AddLogisticsToggles()
        {
            LogisticsInputToggle.OnValueChanged(on => { if (Entity is IEntityWithSimpleLogisticsControl e) e.LogisticsInputControl = Control(on); });
            LogisticsOutputToggle.OnValueChanged(on => { if (Entity is IEntityWithSimpleLogisticsControl e) e.LogisticsOutputControl = Control(on); });
            TopLeftDisplays.Add(LogisticsInputToggle, LogisticsOutputToggle);
            Schedule.Execute(ShowLogisticsToggles).Every(100L);
        }

        private static LogisticsControl Control(bool on) => on ? LogisticsControl.Enabled : LogisticsControl.Disabled;

        /// <summary>The toggles show the inspected building's switches, and only for a building that has them.</summary>
        private void ShowLogisticsToggles()
        {
            var e = Entity as IEntityWithSimpleLogisticsControl;
            LogisticsInputToggle.Visible(e != null);
            LogisticsOutputToggle.Visible(e != null);
            if (e == null) return;
            LogisticsInputToggle.SetValueWithoutNotify(!e.IsLogisticsInputDisabled);
            LogisticsOutputToggle.SetValueWithoutNotify(!e.IsLogisticsOutputDisabled);
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public partial class Toggle
    {
        /// <summary>Shows the value without running the change callbacks.</summary>
        public void SetValueWithoutNotify(bool value) => IsOn = value;
    }
}
