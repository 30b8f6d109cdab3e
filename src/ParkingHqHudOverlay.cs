using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine.UIElements;

namespace GameplayPP
{
    /// <summary>
    /// HUD list of the Truck HQs and Excavator HQs: one row per HQ of ParkingHQManager's snapshot
    /// with its title and parked/maximum count. Clicking a row pans the camera to the HQ. The
    /// panel is moved with Ctrl+drag (SimpleHudDrag) until DisableDrag, and hidden while a menu
    /// blocks it or no HQ is built.
    /// </summary>
    internal sealed class ParkingHqHudOverlay
    {
        /// <summary>
        /// The same key as the one registered with TweaksHudBridge, so the saved position and the
        /// Tweaks++ entry name one element.
        /// </summary>
        private const string HudKey = "parkingHqOverlay";
        private const float DefaultLeft = 12f;
        private const float DefaultTop = 140f;

        private readonly IEntitiesManager _entitiesManager;
        private readonly object _cameraController;
        private readonly MethodInfo _panTo;
        private readonly SimpleHudDrag _drag;
        private readonly VisualElement _rows;
        /// <summary>
        /// The snapshot list last drawn. The manager swaps in a new list on each rebuild, so a
        /// reference change is what triggers a redraw.
        /// </summary>
        private List<ParkingHQManager.ParkingHudRow> _shown;
        private bool _menuBlocked;

        public UiComponent Component { get; }
        public VisualElement RootElement => Component.RootElement;

        public ParkingHqHudOverlay(IEntitiesManager entitiesManager, object cameraController, MethodInfo panTo)
        {
            _entitiesManager = entitiesManager;
            _cameraController = cameraController;
            _panTo = panTo;
            Component = new UiComponent();
            RootElement.name = HudKey;
            RootElement.Add(new Label(ModTranslation.Get("Parking HQs")));
            _rows = new VisualElement();
            RootElement.Add(_rows);
            // The defaults go on the style first; a saved position then overrides them.
            RootElement.style.left = DefaultLeft;
            RootElement.style.top = DefaultTop;
            _drag = new SimpleHudDrag(RootElement, HudKey, DefaultLeft, DefaultTop);
            Refresh();
        }

        /// <summary>One-way: called when Tweaks++ takes over the placement.</summary>
        public void DisableDrag()
        {
            _drag.Disable();
        }

        /// <summary>
        /// Called every frame by ParkingHudVisibilityGuard, so the rows are brought up to date
        /// here while the panel is shown.
        /// </summary>
        public void SetMenuBlocked(bool blocked)
        {
            _menuBlocked = blocked;
            if (!blocked)
                Refresh();
            bool visible = !_menuBlocked && _shown != null && _shown.Count > 0;
            RootElement.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void Refresh()
        {
            // The field is read once, so a rebuild on the simulation thread cannot swap the list
            // halfway through the redraw.
            List<ParkingHQManager.ParkingHudRow> snapshot = ParkingHQManager.s_hudSnapshot;
            if (snapshot == null || ReferenceEquals(snapshot, _shown))
                return;
            _shown = snapshot;
            _rows.Clear();
            foreach (ParkingHQManager.ParkingHudRow row in snapshot)
            {
                var label = new Label(row.Title + "   " + row.Parked + "/" + row.EffMax);
                ParkingHQManager.ParkingHudRow clicked = row;
                label.RegisterCallback<ClickEvent>(evt => PanTo(clicked));
                _rows.Add(label);
            }
        }

        private void PanTo(ParkingHQManager.ParkingHudRow row)
        {
            try
            {
                if (_panTo == null || _cameraController == null)
                    return;
                // A row can outlive its HQ until the next snapshot; a demolished HQ is not panned to.
                if (_entitiesManager != null && !_entitiesManager.GetEntity(new EntityId(row.Id)).HasValue)
                    return;
                ParameterInfo[] parameters = _panTo.GetParameters();
                if (parameters.Length == 0)
                    return;
                var args = new object[parameters.Length];
                // The centre goes in the first parameter, as a whole tile if that is what PanTo
                // takes; later parameters keep their defaults.
                args[0] = parameters[0].ParameterType == typeof(Mafi.Tile2i) ? (object)row.Center.ToTile2i() : row.Center;
                for (int i = 1; i < args.Length; i++)
                    args[i] = Type.Missing;
                _panTo.Invoke(_cameraController, args);
            }
            catch (Exception) { }
        }
    }
}
