/*
 * Builds and updates a Unity UI Toolkit inspector for Helicopter HQ entities. It shows how many
 * helicopters are based and landed, per-type stand limits and priorities, the Diesel fuel level
 * with a refuel toggle, and a serviced-garage percentage with power and mechanic tiles.
 * SyncToEntity, which OnActivated also calls, checks that the entity is the HQ prototype, builds
 * the panels once and then calls Refresh; a callback scheduled on the count label repeats Refresh
 * periodically. Refresh reads state from HeliportHQManager and writes only changed values into the
 * controls, tracked by the _last* caches. Control callbacks send user edits to HeliportHQManager
 * and update the same caches, so the next Refresh does not push them back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Products;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Localization;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Toggle = Mafi.Unity.UiToolkit.Library.Toggle;
using Slider = Mafi.Unity.UiToolkit.Library.Slider;
using ProgressBar = Mafi.Unity.Ui.Library.ProgressBar;

namespace GameplayPP
{
    /// <summary>
    /// Inspector panel for Helicopter HQ: per-type stand limits and priorities (shared
    /// <see cref="STAND_CAPACITY"/>), fuel storage and the serviced garage.
    /// </summary>
    public sealed class HeliportInspector : BaseInspector<IEntity>
    {
        /// <summary>
        /// Shared ceiling used both as the upper bound of every type slider and as the denominator
        /// of the count text, for example "Helicopters based here: 12/40".
        /// </summary>
        public const int STAND_CAPACITY = 40;

        private const string PriorityTooltipKey =
            "Helicopter HQs with higher priority receive helicopters first. "
            + "Every Helicopter HQ is filled before any Open Heliport - helicopters only stay at an Open Heliport when all Helicopter HQs are full.";

        /// <summary>
        /// The English text itself goes through Loc, so it is what ModTranslation.Get receives when
        /// the tooltip is translated.
        /// </summary>
        private const string RefuelTooltipKey =
            "When enabled, helicopters standing on this HQ are refuelled from its Diesel storage. "
            + "Fill the storage with the pipe ports or let trucks deliver.";

        private const string ServiceTooltipKey =
            "Serviced Garage — Mechanics here service the helicopters standing on this base, reducing how fast they consume maintenance, "
            + "up to the percentage shown. Higher settings draw more power and mechanics. Helicopters are only serviced while on the deck.";

        /// <summary>
        /// Guards BuildPanels so panels, handlers and tiles are created once per inspector
        /// instance, even though SyncToEntity runs on every activation.
        /// </summary>
        private bool _built;

        private PanelWithHeader _panel;
        private PanelWithHeader _fuelPanel;
        private PanelWithHeader _typesPanel;
        private Label _countLabel;
        private Label _landedLabel;
        private Toggle _refuelToggle;
        private ProgressBar _fuelBar;
        private Label _fuelQtyLabel;
        /// <summary>
        /// Holds one entry per helicopter type whose prototype resolved; Refresh walks this list to
        /// sync each row's slider and dropdown.
        /// </summary>
        private readonly List<TypeRow> _typeRows = new List<TypeRow>();

        /// <summary>
        /// The -1 sentinel differs from any real count, so the first Refresh always replaces the
        /// placeholder text written at build time.
        /// </summary>
        private int _lastHomed = -1;
        private int _lastLanded = -1;

        private int _lastFuelQty = -1;
        /// <summary>
        /// Starts true to match the toggle's initial state, so the first Refresh touches the toggle
        /// only if the manager reports refuelling disabled.
        /// </summary>
        private bool _lastRefuel = true;

        // ── Service zone (serviced garage) ────────────────────────────────────
        private PanelWithHeader _servicePanel;
        private Slider _serviceSlider;
        private Label _serviceInfoLabel;
        private DisplayWithIcon _serviceWorkerTile;
        private DisplayWithIcon _powerTile;
        /// <summary>
        /// Keeps the power and mechanic tiles from being added to TopLeftDisplays more than once.
        /// </summary>
        private bool _serviceTilesAdded;
        /// <summary>
        /// Shared by the service slider callback and Refresh: a user edit and a polled value both
        /// update it, so neither side re-sends what the other just applied.
        /// </summary>
        private int _lastServicePct = -1;
        /// <summary>
        /// Kept separate from _lastServicePct because a user edit sets that cache first, and the
        /// info label must still be rewritten on the next Refresh.
        /// </summary>
        private int _lastServiceInfoPct = -1;
        private int _lastServiceMechanics = -1;
        private int _lastPowerKw = -1;

        public HeliportInspector(UiContext context) : base(context)
        {
        }

        protected override void OnActivated()
        {
            // Any exception from syncing is discarded here and inside SyncToEntity, so a failure
            // leaves the panel as it was instead of propagating out of activation.
            try { SyncToEntity(); } catch (Exception) { }
        }

        public void SyncToEntity()
        {
            try
            {
                var entity = Entity as IStaticEntity;
                if (entity == null) return;
                // Only the Helicopter HQ prototype is handled, compared by id value; for any other
                // entity nothing is built or refreshed.
                if (entity.Prototype?.Id.Value != HeliportHQData.HeliportHQId.Value) return;
                // Panels are built lazily, on the first sync with an HQ entity, not in the
                // constructor.
                if (!_built) { _built = true; BuildPanels(); }
                Refresh(entity);
            }
            catch (Exception) { }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        // Translates the text via ModTranslation and wraps it as an already-localized string.
        private LocStrFormatted Loc(string text)
        {
            // The key is "GPP_HELI_" plus the hexadecimal hash of the translated text, so
            // identical texts map to the same key.
            string s = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "GPP_HELI_" + s.GetHashCode().ToString("X"), s).AsFormatted;
        }

        private LocStrFormatted BuildCountText(int homed)
        {
            string s = ModTranslation.Get("Helicopters based here");
            // The fixed key GPP_HELI_CNT is reused for every count; for homed = 12 the text is the
            // translated prefix followed by ": 12/40".
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "GPP_HELI_CNT", string.Format("{0}: {1}/{2}", s, homed, STAND_CAPACITY))
                .AsFormatted;
        }

        private LocStrFormatted BuildLandedText(int landed)
        {
            string s = ModTranslation.Get("On the deck now");
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "GPP_HELI_LND", string.Format("{0}: {1}", s, landed)).AsFormatted;
        }

        // Static display name for an HQ priority value.
        private static string PriorityName(int v)
        {
            // Values 0 to 4 match the dropdown options set in BuildTypesPanel; any other value is
            // shown as its number, so 7 becomes "7".
            switch (v)
            {
                case 0:  return "Very Low";
                case 1:  return "Low";
                case 2:  return "Medium";
                case 3:  return "High";
                case 4:  return "Very High";
                default: return v.ToString();
            }
        }

        // ── Panel Construction ────────────────────────────────────────────────

        private void BuildPanels()
        {
            // The 0 placeholders are overwritten by the first Refresh, because the _lastHomed and
            // _lastLanded caches start at -1.
            _countLabel = new Label(BuildCountText(0));
            _countLabel.FontSize(18);
            _countLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
            _countLabel.RootElement.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            _countLabel.RootElement.style.marginTop = 6f;

            _landedLabel = new Label(BuildLandedText(0));
            _landedLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
            _landedLabel.RootElement.style.marginBottom = 8f;

            // The header panel is added first; the call order below then fixes the panel order as
            // types, fuel and service.
            _panel = AddPanelWithHeader(_countLabel, _landedLabel);
            _panel.Title(Loc("Helicopter HQ"));

            BuildTypesPanel();
            BuildFuelPanel();
            BuildServicePanel();

            // Each tick re-checks the entity, because the inspector may now show a different
            // entity, and refreshes only while it is an HQ; exceptions are discarded so the
            // schedule keeps running.
            _countLabel.Schedule.Execute(() =>
            {
                try
                {
                    var entity = Entity as IStaticEntity;
                    if (entity == null) return;
                    if (entity.Prototype?.Id.Value != HeliportHQData.HeliportHQId.Value) return;
                    Refresh(entity);
                }
                catch {}
            }).Every(5);
        }

        // Helicopter types panel: one icon-labelled total-stand slider per affordable type,
        // bounded by the shared HQ capacity.
        private void BuildTypesPanel()
        {
            var rows = new List<UiComponent>();
            // Types whose prototype is not found are skipped entirely, so they get neither a row
            // nor a TypeRow entry.
            foreach (string tier in HeliportHQManager.HeliTierIds)
            {
                var proto = HeliportHQManager.GetHeliProto(tier);
                if (proto == null) continue;

                var row = new Row(new Px(6f));
                row.AlignItemsCenter();
                row.RootElement.style.marginTop = 2f;
                row.RootElement.style.marginBottom = 2f;

                var icon = new Icon(proto);
                icon.Width(new Px(32f));
                icon.Height(new Px(32f));
                row.Add(icon);

                // Total stand max, 0..40, slider located after the icon.
                var maxSlider = new Slider().Range(0f, STAND_CAPACITY)
                    .ValueFormatter(Option<Func<Percent, LocStrFormatted>>.Create(
                        pct => Loc(((int)Mathf.Round(pct.ToFloat() * STAND_CAPACITY)).ToString())));
                // Starts at full capacity until Refresh loads the stored limit. The formatter
                // above maps the slider's fraction back to stands: 0.3 of the range gives 0.3 × 40
                // = 12.
                maxSlider.Value(STAND_CAPACITY, false);
                maxSlider.RootElement.style.flexGrow = 1f;
                row.Add(maxSlider);

                // HQ priority dropdown, located after the slider (matches the shops' priority controls).
                var priDrop = new Dropdown<int>(
                    (val, index, topItem) => new Label(Loc(PriorityName(val))));
                // The options 0 to 4 are the same values PriorityName names, from "Very Low" to
                // "Very High".
                priDrop.SetOptions(new[] { 0, 1, 2, 3, 4 });
                priDrop.MinWidth(new Px(96f));
                row.Add(priDrop);

                // Pairs the row's controls with the last values sent or loaded, so Refresh and the
                // handlers can skip redundant updates.
                var tr = new TypeRow
                {
                    TierId = tier,
                    MaxSlider = maxSlider,
                    PriorityDropdown = priDrop,
                };
                _typeRows.Add(tr);
                rows.Add(row);

                    // Copied into locals so each closure below targets its own type id and row.
                    string capturedTier = tier;
                    var capturedTr = tr;
                    maxSlider.OnValueChanged(delegate (float oldV, float newV)
                    {
                        // Rounds to whole stands. If the result equals the cached limit, the thumb
                        // is only snapped to the integer (12.4 becomes 12) and nothing is sent;
                        // otherwise the cache is updated before SetTypeMax, so the next Refresh
                        // does not apply the same value again.
                        int v = Mathf.RoundToInt(newV);
                        if (v == capturedTr.LastMax)
                        {
                            if (Mathf.Abs(newV - v) > 0.001f) maxSlider.Value(v, false);
                            return;
                        }
                        var entity = Entity as IStaticEntity;
                        if (entity == null) return;
                        if (entity.Prototype?.Id.Value != HeliportHQData.HeliportHQId.Value) return;
                        capturedTr.LastMax = v;
                        maxSlider.Value(v, false);
                        HeliportHQManager.SetTypeMax(entity.Id.Value, capturedTier, v);
                    });

                    priDrop.OnValueChanged(delegate (int val, int index)
                    {
                        // Same-value guard: when Refresh sets the dropdown to the stored priority,
                        // no change is sent back to the manager.
                        if (val == capturedTr.LastPriority) return;
                        var entity = Entity as IStaticEntity;
                        if (entity == null) return;
                        if (entity.Prototype?.Id.Value != HeliportHQData.HeliportHQId.Value) return;
                        capturedTr.LastPriority = val;
                        HeliportHQManager.SetTypePriority(entity.Id.Value, capturedTier, val);
                    });
                }

            // If no type prototype resolved, no types panel is added at all.
            if (rows.Count == 0) return;
            _typesPanel = AddPanelWithHeader(rows.ToArray());
            _typesPanel.Title(Loc("Helicopter Types"));
        }

        // Serviced garage panel: service slider + info line; power and mechanics tiles
        // are added once to the top-left displays.
        private void BuildServicePanel()
        {
            var content = new List<UiComponent>();

            var sliderRow = new Row(new Px(6f));
            sliderRow.AlignItemsCenter();

            var serviceLabel = new Label(Loc("Serviced Garage"));
            serviceLabel.Tooltip(Loc(ServiceTooltipKey));
            sliderRow.Add(serviceLabel);

            // The range comes from GetServiceMaxPct, and the formatter calls it again to turn the
            // slider fraction into a whole percentage.
            _serviceSlider = new Slider().Range(0f, HeliportHQManager.GetServiceMaxPct())
                .ValueFormatter(Option<Func<Percent, LocStrFormatted>>.Create(
                    pct => Loc(Mathf.RoundToInt(pct.ToFloat() * HeliportHQManager.GetServiceMaxPct()).ToString())));
            // Starts at 0 until Refresh loads the stored service percentage.
            _serviceSlider.Value(0f, false);
            _serviceSlider.RootElement.style.flexGrow = 1f;
            sliderRow.Add(_serviceSlider);
            content.Add(sliderRow);

            _serviceInfoLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr(
                "GPP_HELI_SVC_INFO",
                ModTranslation.GetFmt("Service: {0}% maintenance reduction", new object[] { 0 })).AsFormatted);
            _serviceInfoLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
            _serviceInfoLabel.RootElement.style.marginTop = 2f;
            _serviceInfoLabel.RootElement.style.marginBottom = 2f;
            content.Add(_serviceInfoLabel);

            _servicePanel = AddPanelWithHeader(content.ToArray());
            _servicePanel.Title(Loc("Serviced Garage"));

            // These tiles live in the shared top-left display area, so this flag keeps them from
            // being added twice.
            if (!_serviceTilesAdded)
            {
                _serviceTilesAdded = true;
                _powerTile = new DisplayWithIcon("Assets/Unity/UserInterface/General/Electricity.svg");
                TopLeftDisplays.Add(_powerTile);
                _serviceWorkerTile = new DisplayWithIcon("Assets/Unity/UserInterface/General/WorkerSmall.svg");
                TopLeftDisplays.Add(_serviceWorkerTile);
            }

            // Uses the same rounding and snapping rule as the type sliders, compared with
            // _lastServicePct, and sends new values through SetServicePct.
            _serviceSlider.OnValueChanged(delegate (float oldV, float newV)
            {
                int v = Mathf.RoundToInt(newV);
                if (v == _lastServicePct)
                {
                    if (Mathf.Abs(newV - v) > 0.001f) _serviceSlider.Value(v, false);
                    return;
                }
                var entity = Entity as IStaticEntity;
                if (entity == null) return;
                if (entity.Prototype?.Id.Value != HeliportHQData.HeliportHQId.Value) return;
                _lastServicePct = v;
                _serviceSlider.Value(v, false);
                HeliportHQManager.SetServicePct(entity.Id.Value, v);
            });
        }

        // Fuel panel: icon + bar (shows saved amount / zone) + refuel toggle.
        private void BuildFuelPanel()
        {
            var content = new List<UiComponent>();

            var fuelRow = new Row(new Px(6f));
            fuelRow.AlignItemsCenter();
            fuelRow.RootElement.style.marginTop = 2f;
            fuelRow.RootElement.style.marginBottom = 2f;

            // The Diesel icon is optional: without a prototype the row holds only the bar and the
            // quantity label.
            var dieselProto = HeliportHQManager.GetDieselProto();
            if (dieselProto != null)
            {
                var fuelIcon = new Icon(dieselProto);
                fuelIcon.Width(new Px(32f));
                fuelIcon.Height(new Px(32f));
                fuelRow.Add(fuelIcon);
            }

            _fuelBar = new ProgressBar();
            // The bar starts empty until the first Refresh computes the fill from the stored
            // quantity.
            _fuelBar.Value(0.Percent());
            _fuelBar.RootElement.style.flexGrow = 1f;
            fuelRow.Add(_fuelBar);

            _fuelQtyLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr(
                "GPP_HELI_FUEL", string.Format("0 / {0}", HeliportHQManager.FUEL_CAPACITY)).AsFormatted);
            _fuelQtyLabel.MinWidth(new Px(80f));
            _fuelQtyLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleRight);
            fuelRow.Add(_fuelQtyLabel);

            content.Add(fuelRow);

            var toggleRow = new Row(new Px(6f));
            toggleRow.AlignItemsCenter();
            toggleRow.RootElement.style.marginTop = 4f;

            // Starts enabled to agree with the initial _lastRefuel value.
            _refuelToggle = new Toggle(true);
            _refuelToggle.Tooltip(Loc(RefuelTooltipKey));
            _refuelToggle.Value(true);
            toggleRow.Add(_refuelToggle);
            toggleRow.Add(new Label(Loc("Refuel helicopters")));

            _refuelToggle.OnValueChanged(delegate (bool v)
            {
                // The guard stops Refresh's own Value call from sending the state it just loaded
                // back to the manager.
                if (v == _lastRefuel) return;
                var entity = Entity as IStaticEntity;
                if (entity == null) return;
                if (entity.Prototype?.Id.Value != HeliportHQData.HeliportHQId.Value) return;
                _lastRefuel = v;
                HeliportHQManager.SetRefuelEnabled(entity.Id.Value, v);
            });

            content.Add(toggleRow);

            _fuelPanel = AddPanelWithHeader(content.ToArray());
            _fuelPanel.Title(Loc("Fuel Storage"));
        }

        // ── Update ────────────────────────────────────────────────────────────

        private void Refresh(IStaticEntity entity)
        {
            // Each block below compares a freshly read value with its cache and touches the UI
            // only when it differs, which keeps the periodic poll cheap.
            int id = entity.Id.Value;

            int homed = HeliportHQManager.GetHomedCount(id);
            if (homed != _lastHomed)
            {
                _lastHomed = homed;
                _countLabel.Value(BuildCountText(homed));
            }
            int landed = HeliportHQManager.GetLandedCount(id);
            if (landed != _lastLanded)
            {
                _lastLanded = landed;
                _landedLabel.Value(BuildLandedText(landed));
            }

            bool refuel = HeliportHQManager.GetRefuelEnabled(id);
            if (refuel != _lastRefuel)
            {
                _lastRefuel = refuel;
                _refuelToggle.Value(refuel);
            }

            int storedQty = HeliportHQManager.GetFuelQuantity(id).Value;
            if (storedQty != _lastFuelQty)
            {
                _lastFuelQty = storedQty;
                // The same capacity as the initial label, so the "x / 800" text stays consistent.
                int capacity = HeliportHQManager.FUEL_CAPACITY;
                // Integer percentage clamped to 0–100. For example, 355 stored with capacity 1000
                // gives 35500 / 1000 = 35; a capacity of zero gives 0 instead of dividing.
                int pct = capacity > 0 ? Mathf.Clamp(storedQty * 100 / capacity, 0, 100) : 0;
                _fuelBar.Value(pct.Percent());
                // The key includes the quantity, so each distinct text gets its own
                // localized-string key.
                _fuelQtyLabel.Value(LocalizationManager.CreateAlreadyLocalizedStr(
                    "GPP_HELI_FUEL_" + storedQty,
                    string.Format("{0} / {1}", storedQty, capacity)).AsFormatted);
                // The colour is recomputed only when the quantity changes, because this sits
                // inside the change check.
                ApplyFuelBarGradient(_fuelBar, pct);
            }

            int servicePct = HeliportHQManager.GetServicePct(id);
            // Null checks allow Refresh to run even if the service controls were not created.
            if (_serviceSlider != null && servicePct != _lastServicePct)
            {
                _lastServicePct = servicePct;
                _serviceSlider.Value(servicePct, false);
            }
            if (_serviceInfoLabel != null && servicePct != _lastServiceInfoPct)
            {
                _lastServiceInfoPct = servicePct;
                _serviceInfoLabel.Value(LocalizationManager.CreateAlreadyLocalizedStr(
                    "GPP_HELI_SVC_INFO_" + servicePct,
                    ModTranslation.GetFmt("Service: {0}% maintenance reduction", new object[] { servicePct })).AsFormatted);
            }

            // Power is read from VehicleDepotBase.PowerRequired when the entity is one; otherwise,
            // or if reading it throws, the tile gets 0.
            int powerKw = 0;
            try
            {
                var depot = entity as VehicleDepotBase;
                if (depot != null) powerKw = depot.PowerRequired.Value;
            }
            catch (Exception) { }
            if (_powerTile != null && powerKw != _lastPowerKw)
            {
                _lastPowerKw = powerKw;
                _powerTile.Value(powerKw);
                // The tile is hidden while no power is drawn, and shown again as soon as the value
                // rises above 0.
                _powerTile.Visible(powerKw > 0);
                _powerTile.Tooltip(LocalizationManager.CreateAlreadyLocalizedStr(
                    "GPP_HELI_PWR_" + powerKw, powerKw + " KW").AsFormatted);
            }

            int mechanics = HeliportHQManager.GetServiceWorkerCount(id);
            if (_serviceWorkerTile != null && mechanics != _lastServiceMechanics)
            {
                _lastServiceMechanics = mechanics;
                _serviceWorkerTile.Value(mechanics);
                // As with power, the mechanics tile is visible only while at least one mechanic is
                // counted.
                _serviceWorkerTile.Visible(mechanics > 0);
                _serviceWorkerTile.Tooltip(LocalizationManager.CreateAlreadyLocalizedStr(
                    "GPP_HELI_SVC_MECH_" + mechanics,
                    ModTranslation.GetFmt("Mechanics: {0}", new object[] { mechanics })).AsFormatted);
            }

            // Syncs every type row with the stored limit and priority; the dropdown is set with
            // false, and its handler ignores values equal to LastPriority in any case.
            foreach (var tr in _typeRows)
            {
                int max = HeliportHQManager.GetTypeMax(id, tr.TierId);
                if (max != tr.LastMax)
                {
                    tr.LastMax = max;
                    tr.MaxSlider.Value(max, false);
                }
                int priority = HeliportHQManager.GetTypePriority(id, tr.TierId);
                if (priority != tr.LastPriority)
                {
                    tr.LastPriority = priority;
                    tr.PriorityDropdown.SetValue(priority, false);
                }
            }
        }

        // The progress bar's inner element is reached by reflection and given a vertical
        // gradient texture; textures are cached per colour pair.
        private static FieldInfo s_progressBarMField;

        /// <summary>
        /// Each zone has a lighter top and a darker bottom colour; the two gradient ends are
        /// blended separately.
        /// </summary>
        private static readonly Color FUEL_GREEN_TOP  = new Color(0.28f, 0.72f, 0.38f, 1f);
        private static readonly Color FUEL_GREEN_BOT  = new Color(0.12f, 0.42f, 0.20f, 1f);
        private static readonly Color FUEL_ORANGE_TOP = new Color(0.95f, 0.72f, 0.20f, 1f);
        private static readonly Color FUEL_ORANGE_BOT = new Color(0.55f, 0.38f, 0.08f, 1f);
        private static readonly Color FUEL_RED_TOP    = new Color(0.90f, 0.30f, 0.25f, 1f);
        private static readonly Color FUEL_RED_BOT    = new Color(0.50f, 0.12f, 0.10f, 1f);

        /// <summary>
        /// Keyed by the combined hash of the top and bottom colours; because pct is an integer from
        /// 0 to 100, at most 101 colour pairs are requested.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> s_gradientCache = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Two linear segments: t from 0 to 0.5 runs red to orange, and t from 0.5 to 1 runs orange
        /// to green. So t = 0.25 is halfway to orange and t = 0.75 is halfway to green.
        /// </summary>
        private static Color LerpZoneColor(Color red, Color orange, Color green, float t)
        {
            if (t <= 0.5f) return Color.Lerp(red, orange, t * 2f);
            return Color.Lerp(orange, green, (t - 0.5f) * 2f);
        }

        // % -> (top,bot) gradient colours: red when empty, orange at half, green when full.
        private static void ApplyFuelBarGradient(ProgressBar bar, int pct)
        {
            try
            {
                // The private field "m_bar" is looked up once and kept in a static field; if it
                // cannot be found, the gradient step is skipped and the bar keeps its default
                // look.
                if (s_progressBarMField == null)
                    s_progressBarMField = typeof(ProgressBar).GetField("m_bar", BindingFlags.Instance | BindingFlags.NonPublic);
                if (s_progressBarMField == null) return;
                var inner = s_progressBarMField.GetValue(bar) as UiComponent;
                if (inner == null) return;
                // For example, pct 60 gives t = 0.6, which is 20% of the way from orange to green
                // in both colour sets.
                float t = Mathf.Clamp01(pct / 100f);
                Color topCol = LerpZoneColor(FUEL_RED_TOP, FUEL_ORANGE_TOP, FUEL_GREEN_TOP, t);
                Color botCol = LerpZoneColor(FUEL_RED_BOT, FUEL_ORANGE_BOT, FUEL_GREEN_BOT, t);
                inner.RootElement.style.backgroundImage = new StyleBackground(CreateGradientTexture(topCol, botCol));
            }
            catch (Exception)
            {
            }
        }

        private static Texture2D CreateGradientTexture(Color topColor, Color botColor)
        {
            // The lookup key XORs the top colour's hash with the bottom colour's hash shifted left
            // by 16 bits; a cached texture is returned without rebuilding.
            int key = topColor.GetHashCode() ^ (botColor.GetHashCode() << 16);
            Texture2D cachedTex;
            if (s_gradientCache.TryGetValue(key, out cachedTex)) return cachedTex;
            // A 1 by 16 pixel texture is enough, because backgroundImage stretches it across the
            // bar's inner element.
            int width = 1, height = 16;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            // Unity puts texture row 0 at the bottom, so t = y / 15 runs from botColor at y = 0 to
            // topColor at y = 15, passing midCol at the centre.
            Color midCol = Color.Lerp(botColor, topColor, 0.5f);
            for (int y = 0; y < height; y++)
            {
                float t = (float)y / (height - 1);
                Color col = t < 0.5f ? Color.Lerp(botColor, midCol, t * 2f) : Color.Lerp(midCol, topColor, (t - 0.5f) * 2f);
                tex.SetPixel(0, y, col);
            }
            // Apply uploads the pixels set with SetPixel; without it the texture would not show
            // them.
            tex.Apply();
            s_gradientCache[key] = tex;
            return tex;
        }

        // ── Inner class ───────────────────────────────────────────────────────

        private sealed class TypeRow
        {
            /// <summary>
            /// TierId is the value passed to the manager's per-type getters and setters; LastMax
            /// and LastPriority start at -1, so the first Refresh always writes both controls.
            /// </summary>
            public string TierId;
            public Slider MaxSlider;
            public Dropdown<int> PriorityDropdown;
            public int LastMax = -1;
            public int LastPriority = -1;
        }
    }
}
