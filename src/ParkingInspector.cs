/*
 * Builds and keeps current the inspector panels for a storage building of one of two parking
 * prototypes. A flag fixed at construction picks the mode: truck HQ or excavator, each backed by
 * its own static manager class. SyncToEntity builds the panels once, on the first call for a
 * matching entity, and then reloads every control from the manager. User edits on sliders, toggles
 * and dropdowns are pushed back to the manager. A repeating scheduled callback polls parked
 * counts, fuel levels and service values. The `_last*` caches hold the last value shown or sent,
 * so unchanged values are skipped and a control's own echo is ignored; a refresh resets them to -1
 * to force a full redraw.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Slider = Mafi.Unity.UiToolkit.Library.Slider;
using Toggle = Mafi.Unity.UiToolkit.Library.Toggle;
using ProgressBar = Mafi.Unity.Ui.Library.ProgressBar;

namespace GameplayPP
{
    /// <summary>
    /// One instance serves one mode for its whole life. Entity, AddPanelWithHeader and
    /// TopLeftDisplays are not declared here and come from BaseInspector. Every handler reads
    /// Entity again when it runs, because that value can change between build and use.
    /// </summary>
    public sealed class ParkingInspector : BaseInspector<Mafi.Core.Buildings.Storages.Storage>
    {
        /// <summary>
        /// Chosen in the constructor and never changed. It selects ParkingHQManager or
        /// ExcavatorParkingManager, the expected prototype id, the slider ranges (0–50 for trucks,
        /// 0–30 for excavators) and the GPP_PRK_ or GPP_EXP_ id prefixes.
        /// </summary>
        private readonly bool                   _isExcavator;
        private PanelWithHeader                 _panel;
        private PanelWithHeader                 _typesPanel;
        private PanelWithHeader                 _fuelPanel;
        private Label                           _countLabel;
        private Slider                          _allowedSlider;
        private Toggle                          _priorityToggle;
        private Toggle                          _zonePriorityToggle;
        private PanelWithHeader                 _servicePanel;
        private Slider                          _serviceSlider;
        private Label                           _serviceInfoLabel;
        private DisplayWithIcon                 _serviceWorkerTile;
        /// <summary>
        /// Set once the worker tile has been added to TopLeftDisplays, so a second
        /// BuildServicePanel call cannot add a duplicate tile.
        /// </summary>
        private bool                            _serviceTilesAdded;

        /// <summary>
        /// Controls for one vehicle group key. LastMax and LastPriority start at -1, meaning "not
        /// yet loaded". HqRefresh sets them, and the handlers compare against them to ignore
        /// changes that match what is already stored.
        /// </summary>
        private sealed class TruckRow
        {
            public string GroupKey;
            public Slider MaxSlider;
            public Dropdown<int> PriorityDropdown;
            public int LastMax      = -1;
            public int LastPriority = -1;
        }

        /// <summary>
        /// Same shape as TruckRow, but kept in its own list and filled only in excavator mode.
        /// </summary>
        private sealed class ExcavatorRow
        {
            public string GroupKey;
            public Slider MaxSlider;
            public Dropdown<int> PriorityDropdown;
            public int LastMax      = -1;
            public int LastPriority = -1;
        }

        /// <summary>
        /// Key is one of "Diesel", "SyntheticDiesel", "Hydrogen" or "Battery". The update methods
        /// match it by string to pick a buffer. LastQty starts at -1, so the first update always
        /// draws.
        /// </summary>
        private sealed class FuelRow
        {
            public string       Key;
            public ProgressBar  Bar;
            public Label        QtyLabel;
            public int          LastQty = -1;
        }

        /// <summary>
        /// These lists are filled only while the panels are built. Because _built guards the build,
        /// each row is added once per inspector instance.
        /// </summary>
        private readonly List<TruckRow>    _truckRows     = new List<TruckRow>();
        private readonly List<ExcavatorRow> _excavatorRows = new List<ExcavatorRow>();
        private readonly List<FuelRow>     _fuelRows      = new List<FuelRow>();
        /// <summary>
        /// Set before the build methods run. If a build throws partway, it is not retried on the
        /// next sync.
        /// </summary>
        private bool                       _built;
        /// <summary>
        /// Last values shown or sent for the main panel. The -1 sentinels make the first comparison
        /// differ. The two bools mirror the toggles so that a programmatic Value call that echoes
        /// back returns early.
        /// </summary>
        private int                        _lastAllowed      = -1;
        private int                        _lastParked       = -1;
        private int                        _lastEffectiveCap = -1;
        private bool                       _lastPriorityEnabled;
        private bool                       _lastZonePriority;

        /// <summary>
        /// Top and bottom fill colours at three stops: red at 0%, orange at 50% and green at 100%.
        /// LerpZoneColorFuel blends between them.
        /// </summary>
        private static readonly Color FUEL_FILL_GREEN_TOP  = new Color(0.28f, 0.72f, 0.38f, 1f);
        private static readonly Color FUEL_FILL_GREEN_BOT  = new Color(0.12f, 0.42f, 0.20f, 1f);
        private static readonly Color FUEL_FILL_ORANGE_TOP = new Color(0.95f, 0.72f, 0.20f, 1f);
        private static readonly Color FUEL_FILL_ORANGE_BOT = new Color(0.55f, 0.38f, 0.08f, 1f);
        private static readonly Color FUEL_FILL_RED_TOP    = new Color(0.90f, 0.30f, 0.25f, 1f);
        private static readonly Color FUEL_FILL_RED_BOT    = new Color(0.50f, 0.12f, 0.10f, 1f);

        /// <summary>
        /// Static, so it is shared by all inspector instances. Entries are never removed. With
        /// integer percentages there are at most 101 colour pairs, so the cache stays bounded.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Texture2D>
            s_fuelGradientCache = new System.Collections.Generic.Dictionary<int, Texture2D>();

        /// <summary>
        /// Looked up once by reflection and reused. If it stays null, fuel bars keep their default
        /// look.
        /// </summary>
        private static System.Reflection.FieldInfo s_progressBarMField;
        /// <summary>
        /// Service-panel caches, using -1 as the same "not yet shown" sentinel as the other
        /// `_last*` fields.
        /// </summary>
        private int _lastServicePct          = -1;
        private int _lastServiceInfoPct      = -1;
        private int _lastServiceMechanics    = -1;
        /// <summary>
        /// These long tooltip texts also act as translation keys: Loc passes them to
        /// ModTranslation.Get and shows the result.
        /// </summary>
        private const string ZonePriorityTooltipKey = "Zone Priority — When enabled, this HQ only pulls idle trucks that share its logistics zone. Competing Parking HQs are only those whose zones overlap or piority is higer or lower. Place the HQ inside a drawn logistics zone. The global Use priority system option is turned off while Zone Priority is on.";
        private const string ExcZonePriorityTooltipKey = "Zone Priority — When enabled, this HQ only pulls idle excavators that share its logistics zone. Place the HQ inside a drawn logistics zone.";
        private const string ServicedGarageTooltipKey = "Serviced Garage — Mechanics here service the vehicles parked in this HQ, reducing how fast they consume maintenance, up to the percentage shown. Higher settings draw more power and mechanics. Vehicles are only serviced while parked here.";

        public ParkingInspector(UiContext context, bool isExcavator) : base(context)
        {
            _isExcavator = isExcavator;
        }

        /// <summary>
        /// Any exception from syncing is caught and dropped, so a failure leaves the panels stale
        /// instead of breaking activation.
        /// </summary>
        protected override void OnActivated()
        {
            try { SyncToEntity(); } catch (Exception) { }
        }

        /// <summary>
        /// Safe to call repeatedly. The first call with a matching entity builds the panels, and
        /// every call reloads all values. A storage whose prototype id is not the expected parking
        /// id gets no panels and no refresh.
        /// </summary>
        public void SyncToEntity()
        {
            try
            {
                Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                if (entity == null) return;

                // The same choice ExpectedProtoId makes. A null Prototype makes the comparison
                // below false, so the method returns.
                string expectedProto = _isExcavator ? ExcavatorParkingData.ExcavatorParkingId.Value : ParkingHouseData.ParkingHQId.Value;
                if (entity.Prototype?.Id.Value != expectedProto)
                    return;

                // The flag is set before building, so the build runs at most once per instance
                // even if it throws.
                if (!_built)
                {
                    _built = true;
                    if (_isExcavator) ExcBuildPanels(); else HqBuildPanels();
                }

                if (_isExcavator) ExcRefresh(entity);
                else HqRefresh(entity);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Translates the text, then wraps it as an already-localized string. The id is the mode
        /// prefix plus the hex form of the translated string's hash code, for example "GPP_PRK_"
        /// followed by hex digits. Equal translated texts therefore share one id.
        /// </summary>
        private LocStrFormatted Loc(string text)
        {
            string translated = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr((_isExcavator ? "GPP_EXP_" : "GPP_PRK_") + translated.GetHashCode().ToString("X"), translated).AsFormatted;
        }

        /// <summary>
        /// Produces text such as "Parked: 12/40". It uses one fixed id per mode, so each call
        /// replaces the text under that id.
        /// </summary>
        private LocStrFormatted BuildCountText(int parked, int max)
        {
            string parked_label = ModTranslation.Get("Parked");
            return LocalizationManager.CreateAlreadyLocalizedStr(_isExcavator ? "GPP_EXP_CNT" : "GPP_PRK_CNT", $"{parked_label}: {parked}/{max}").AsFormatted;
        }

        /// <summary>
        /// Builds the truck-mode UI: a main panel with the count label and the overall Allowed
        /// slider, then the types, fuel and service panels, then the repeating poll. All controls
        /// show placeholders until HqRefresh loads real values.
        /// </summary>
        private void HqBuildPanels()
        {
            // The 0/50 placeholder stays until HqRefresh fills in the manager's values.
            _countLabel = new Label(BuildCountText(0, 50));
            _countLabel.FontSize(18);
            _countLabel.RootElement.style.unityTextAlign      = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
            _countLabel.RootElement.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            _countLabel.RootElement.style.marginTop           = 6f;
            _countLabel.RootElement.style.marginBottom        = 8f;

            // The formatter receives the slider position as a fraction of its range. A fraction of
            // 0.46 gives 0.46 × 50 = 23, shown as "23".
            _allowedSlider = new Slider()
                .Range(0f, 50f)
                .Label(Loc("Allowed"))
                .ValueFormatter(Mafi.Option<System.Func<Mafi.Percent, LocStrFormatted>>.Create((Mafi.Percent pct) => Loc(
                    Mathf.RoundToInt(pct.ToFloat() * 50f).ToString()
                )));

            _allowedSlider.Value(50f, animate: false);

            _panel = AddPanelWithHeader(
                _countLabel,
                _allowedSlider
            );
            _panel.Title(Loc("Parking"));

            // Snaps the slider to whole numbers and sends each new integer once. Dragging from
            // 23.0 to 23.4 rounds to 23; that equals _lastAllowed, so the slider is set back to
            // 23.0 and nothing is sent.
            _allowedSlider.OnValueChanged((float oldV, float newV) =>
            {
                int newAllowed = Mathf.RoundToInt(newV);
                // The 0.001 tolerance stops the snap-back from calling Value again when the value
                // is already a whole number.
                if (newAllowed == _lastAllowed)
                {
                    if (Mathf.Abs(newV - newAllowed) > 0.001f)
                        _allowedSlider.Value((float)newAllowed, animate: false);
                    return;
                }
                Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                if (entity == null) return;
                if (entity.Prototype?.Id.Value != ParkingHouseData.ParkingHQId.Value) return;

                // The cache is updated before the slider is set again, so the echo from that Value
                // call returns at the equality check above.
                _lastAllowed = newAllowed;
                _allowedSlider.Value((float)newAllowed, animate: false);

                int eid = entity.Id.Value;
                ParkingHQManager.SetMaxAllowed(eid, newAllowed);
                int parked = ParkingHQManager.GetParkedCount(eid);
                _lastParked = parked;
                // The displayed maximum is the smaller of the setting and 100. With this slider's
                // 0–50 range, a user-set value never reaches that cap.
                int effectiveMax = System.Math.Min(newAllowed, 100);
                _countLabel.Value(BuildCountText(parked, effectiveMax));
            });

            HqBuildTypesPanel();
            HqBuildFuelPanel();
            BuildServicePanel(false);

            // Polls live values on a repeating schedule (Every(5)). Each run reads Entity again,
            // so it follows whichever entity the inspector shows and does nothing for other
            // prototypes. Exceptions are caught and dropped, so one failing run does not stop
            // later runs.
            _countLabel.Schedule.Execute(() =>
            {
                try
                {
                    var ent = Entity;
                    if (ent == null) return;
                    if (ent.Prototype?.Id.Value != ParkingHouseData.ParkingHQId.Value) return;
                    int eid = ent.Id.Value;
                    HqUpdateLiveValues(eid);
                    HqUpdateFuelValues(eid);
                    UpdateServiceValues(false, eid);
                }
                catch { }
            }).Every(5);
        }

        /// <summary>
        /// Builds one row per fuel: an optional icon, a progress bar that grows to fill the row,
        /// and an "x / 800" label. Diesel, SyntheticDiesel and Hydrogen rows are always built. When
        /// GetFuelProto returns null, a row simply has no icon.
        /// </summary>
        private void HqBuildFuelPanel()
        {
            var fuelKeys = new[] { "Diesel", "SyntheticDiesel", "Hydrogen", "Battery" };
            var comps = new List<UiComponent>();
            foreach (var k in fuelKeys)
            {
                // The Battery row is left out entirely when the manager has no product for it.
                if (k == "Battery" && ParkingHQManager.GetFuelProto("Battery") == null) continue;
                var row = new Row(6.Px()).AlignItemsCenter();
                row.RootElement.style.marginTop    = 2f;
                row.RootElement.style.marginBottom = 2f;

                var proto = ParkingHQManager.GetFuelProto(k);
                if (proto != null)
                {
                    var icon = new Icon(proto, markedAsNew: false, shortTooltip: true);
                    icon.Width(32.Px());
                    icon.Height(32.Px());
                    row.Add(icon);
                }

                var bar = new ProgressBar();
                bar.Value(0.Percent());
                bar.RootElement.style.flexGrow = 1f;
                row.Add(bar);

                // The same 800 capacity is used in HqUpdateFuelValues to compute the bar
                // percentage.
                int maxFuel = 800;
                var qtyLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr("GPP_FUEL_" + k, $"0 / {maxFuel}").AsFormatted);
                qtyLabel.MinWidth(80.Px());
                qtyLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleRight);
                row.Add(qtyLabel);

                _fuelRows.Add(new FuelRow { Key = k, Bar = bar, QtyLabel = qtyLabel });
                comps.Add(row);
            }

            _fuelPanel = AddPanelWithHeader(comps.ToArray());
            _fuelPanel.Title(Loc("Fuel Storage"));
        }

        /// <summary>
        /// Redraws only the rows whose quantity changed since the last call. HqRefresh resets
        /// LastQty to force all rows to redraw.
        /// </summary>
        private void HqUpdateFuelValues(int eid)
        {
            var st = ParkingHQManager.GetFuelState(eid);
            // Returns early when the manager has no fuel state for this entity, leaving every row
            // as it was.
            if (st == null) return;
            int max = 800;
            foreach (var fr in _fuelRows)
            {
                Mafi.Core.Entities.Static.ProductBuffer pb = null;
                if (fr.Key == "Diesel") pb = st.Diesel;
                else if (fr.Key == "SyntheticDiesel") pb = st.SyntDiesel;
                else if (fr.Key == "Hydrogen") pb = st.Hydrogen;
                else if (fr.Key == "Battery") pb = st.Battery;

                // A missing buffer counts as zero, so its row shows "0 / 800" and an empty red
                // bar.
                int qty = pb != null ? pb.Quantity.Value : 0;
                if (qty != fr.LastQty)
                {
                    fr.LastQty = qty;
                    // Integer division truncates before clamping. 300 gives 300 × 100 / 800 = 37;
                    // 1000 gives 125, which clamps to 100.
                    int pct = max > 0 ? Mathf.Clamp(qty * 100 / max, 0, 100) : 0;
                    fr.Bar.Value(pct.Percent());
                    // The id includes the quantity, so each distinct amount gets its own
                    // already-localized string.
                    fr.QtyLabel.Value(LocalizationManager.CreateAlreadyLocalizedStr("GPP_FUEL_" + fr.Key + "_" + qty, $"{qty} / {max}").AsFormatted);
                    ApplyFuelBarGradient(fr.Bar, pct);
                }
            }
        }

        /// <summary>
        /// Maps t in [0, 1] through three stops. t = 0.25 gives the midpoint of red and orange
        /// (0.25 × 2 = 0.5); t = 0.75 gives the midpoint of orange and green ((0.75 − 0.5) × 2 =
        /// 0.5).
        /// </summary>
        private static Color LerpZoneColorFuel(Color red, Color orange, Color green, float t)
        {
            if (t <= 0.5f)
                return Color.Lerp(red, orange, t * 2f);
            return Color.Lerp(orange, green, (t - 0.5f) * 2f);
        }

        /// <summary>
        /// Recolours the bar's inner fill element with a vertical gradient chosen by pct. That
        /// element is found by reflection on the ProgressBar instance. When the field, the element
        /// or any step is missing or throws, the bar is left unchanged.
        /// </summary>
        private static void ApplyFuelBarGradient(ProgressBar bar, int pct)
        {
            try
            {
                // The lookup runs only while the cached FieldInfo is null. If the field does not
                // exist, the lookup is tried again on every call and the method returns early each
                // time.
                if (s_progressBarMField == null)
                    s_progressBarMField = typeof(ProgressBar).GetField("m_bar",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (s_progressBarMField == null) return;

                var component = s_progressBarMField.GetValue(bar) as UiComponent;
                if (component == null) return;

                // Percent becomes t in [0, 1], and the top and bottom colours are blended
                // separately so the fill keeps its shading at every level.
                float t = Mathf.Clamp01(pct / 100f);
                var top = LerpZoneColorFuel(FUEL_FILL_RED_TOP, FUEL_FILL_ORANGE_TOP, FUEL_FILL_GREEN_TOP, t);
                var bot = LerpZoneColorFuel(FUEL_FILL_RED_BOT, FUEL_FILL_ORANGE_BOT, FUEL_FILL_GREEN_BOT, t);
                var tex = CreateFuelGradientTexture(top, bot);
                component.RootElement.style.backgroundImage = new StyleBackground(tex);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns a 1×16 texture that fades from the bottom colour, through their midpoint, to the
        /// top colour. Results are cached, so repeated calls for the same pair reuse one texture.
        /// </summary>
        private static Texture2D CreateFuelGradientTexture(Color topColor, Color botColor)
        {
            // The two colours' hash codes are combined into one int key; the bottom hash is
            // shifted 16 bits so swapping top and bottom gives a different key.
            int key = topColor.GetHashCode() ^ (botColor.GetHashCode() << 16);
            if (s_fuelGradientCache.TryGetValue(key, out var cached))
                return cached;
            // One pixel wide and 16 high, with clamped wrapping so stretching the texture to the
            // element does not tile it.
            const int W = 1, H = 16;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            Color midC = Color.Lerp(botColor, topColor, 0.5f);
            for (int y = 0; y < H; y++)
            {
                // u runs from 0 at y = 0 to 1 at y = 15. Unity textures count rows from the
                // bottom, so row 0 gets botColor, row 15 gets topColor, and the midpoint colour
                // sits at u = 0.5.
                float u = (float)y / (H - 1);
                Color c = u < 0.5f ? Color.Lerp(botColor, midC, u * 2f) : Color.Lerp(midC, topColor, (u - 0.5f) * 2f);
                tex.SetPixel(0, y, c);
            }
            tex.Apply();
            // Apply was called above, so the cached texture already holds the uploaded pixels.
            s_fuelGradientCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// The helpers below forward to the manager matching _isExcavator, so the shared
        /// service-panel code works in both modes.
        /// </summary>
        private int ServiceMaxPct()
            => _isExcavator ? ExcavatorParkingManager.GetServiceMaxPct() : ParkingHQManager.GetServiceMaxPct();
        private int ServicePctOf(int eid)
            => _isExcavator ? ExcavatorParkingManager.GetServicePct(eid) : ParkingHQManager.GetServicePct(eid);
        private int ServiceMechanicsOf(int eid)
            => _isExcavator ? ExcavatorParkingManager.GetServiceWorkerCount(eid) : ParkingHQManager.GetServiceWorkerCount(eid);
        private void SetServicePctOf(int eid, int v)
        {
            if (_isExcavator) ExcavatorParkingManager.SetServicePct(eid, v);
            else ParkingHQManager.SetServicePct(eid, v);
        }
        private string ExpectedProtoId()
            => _isExcavator ? ExcavatorParkingData.ExcavatorParkingId.Value : ParkingHouseData.ParkingHQId.Value;

        /// <summary>
        /// Builds the Serviced Garage panel: a labelled slider, an info line and, once per
        /// instance, a worker tile in TopLeftDisplays. Its slider handler sends the new percentage
        /// and redraws right away through UpdateServiceValues.
        /// </summary>
        private void BuildServicePanel(bool isExcavator)
        {
            var comps = new List<UiComponent>();
            // Read once at build time. Both the slider range and the formatter use this captured
            // value, so a later change to the manager's maximum does not resize the slider.
            int maxPct = ServiceMaxPct();

            var row = new Row(6.Px()).AlignItemsCenter();
            row.RootElement.style.marginTop    = 2f;
            row.RootElement.style.marginBottom = 4f;

            var label = new Label(Loc("Serviced Garage"));
            label.InfoIconPosition(Label.InfoIconPos.Left);
            label.Tooltip(Loc(ServicedGarageTooltipKey));
            row.Add(label);

            // With maxPct = 40, a fraction of 0.5 shows as 20.
            _serviceSlider = new Slider()
                .Range(0f, maxPct)
                .ValueFormatter(Mafi.Option<System.Func<Mafi.Percent, LocStrFormatted>>.Create((Mafi.Percent pct) => Loc(
                    Mathf.RoundToInt(pct.ToFloat() * maxPct).ToString()
                )));
            _serviceSlider.Value(0f, animate: false);
            _serviceSlider.Tooltip(Loc(ServicedGarageTooltipKey));
            _serviceSlider.RootElement.style.flexGrow = 1f;
            row.Add(_serviceSlider);

            comps.Add(row);

            var infoLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr(_isExcavator ? "GPP_EXP_SVC_INFO" : "GPP_PRK_SVC_INFO", ModTranslation.GetFmt("Service: {0}% maintenance reduction", 0)).AsFormatted);
            infoLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
            infoLabel.RootElement.style.marginTop    = 2f;
            infoLabel.RootElement.style.marginBottom = 2f;
            comps.Add(infoLabel);
            _serviceInfoLabel = infoLabel;

            _servicePanel = AddPanelWithHeader(comps.ToArray());
            _servicePanel.Title(Loc("Serviced Garage"));

            // The worker tile shows the mechanic count. UpdateServiceValues hides it while that
            // count is zero.
            if (!_serviceTilesAdded)
            {
                _serviceTilesAdded = true;
                _serviceWorkerTile = new DisplayWithIcon("Assets/Unity/UserInterface/General/WorkerSmall.svg");
                TopLeftDisplays.Add(_serviceWorkerTile);
            }

            // Uses the same snap-and-dedupe pattern as the Allowed slider, comparing against
            // _lastServicePct, with the prototype check done through ExpectedProtoId.
            _serviceSlider.OnValueChanged((float oldV, float newV) =>
            {
                int newPct = Mathf.RoundToInt(newV);
                if (newPct == _lastServicePct)
                {
                    if (Mathf.Abs(newV - newPct) > 0.001f)
                        _serviceSlider.Value((float)newPct, animate: false);
                    return;
                }
                Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                if (entity == null) return;
                if (entity.Prototype?.Id.Value != ExpectedProtoId()) return;

                _lastServicePct = newPct;
                _serviceSlider.Value((float)newPct, animate: false);
                int eid = entity.Id.Value;
                SetServicePctOf(eid, newPct);
                // Called at once so the info line and mechanic tile reflect the new setting
                // without waiting for the next poll.
                UpdateServiceValues(_isExcavator, eid);
            });
        }

        /// <summary>
        /// Reads service percentage and mechanic count through the mode-selecting helpers, and
        /// updates the slider, info line and worker tile only where a value differs from its cache.
        /// The slider and the info line have separate caches. The slider handler sets
        /// _lastServicePct itself, but the info line still redraws here because its own cache is
        /// unchanged.
        /// </summary>
        private void UpdateServiceValues(bool isExcavator, int eid)
        {
            int pct = ServicePctOf(eid);
            if (pct != _lastServicePct)
            {
                _lastServicePct = pct;
                // No animation and a matching cache value, so the slider's change handler returns
                // at its equality check.
                _serviceSlider?.Value((float)pct, animate: false);
            }
            if (_serviceInfoLabel != null && pct != _lastServiceInfoPct)
            {
                _lastServiceInfoPct = pct;
                _serviceInfoLabel.Value(LocalizationManager.CreateAlreadyLocalizedStr((_isExcavator ? "GPP_EXP_SVC_INFO_" : "GPP_PRK_SVC_INFO_") + pct.ToString(), ModTranslation.GetFmt("Service: {0}% maintenance reduction", pct)).AsFormatted);
            }

            // The tooltip id includes the count, giving each mechanic count its own string.
            int mech = ServiceMechanicsOf(eid);
            if (_serviceWorkerTile != null && mech != _lastServiceMechanics)
            {
                _lastServiceMechanics = mech;
                _serviceWorkerTile.Value(mech);
                _serviceWorkerTile.Visible(mech > 0);
                _serviceWorkerTile.Tooltip(LocalizationManager.CreateAlreadyLocalizedStr((_isExcavator ? "GPP_EXP_SVC_MECH_" : "GPP_PRK_SVC_MECH_") + mech.ToString(), ModTranslation.GetFmt("Mechanics: {0}", mech)).AsFormatted);
            }
        }

        /// <summary>
        /// Builds the truck priority controls: a global priority toggle and a per-HQ Zone Priority
        /// toggle on one row, then one row per eligible group with a max slider and a five-level
        /// priority dropdown.
        /// </summary>
        private void HqBuildTypesPanel()
        {
            var comps = new List<UiComponent>();

            var priorityRow = new Row(6.Px()).AlignItemsCenter();
            priorityRow.RootElement.style.marginTop    = 4f;
            priorityRow.RootElement.style.marginBottom = 6f;

            var toggleComponent = new Toggle(markdown: true);
            // Reflects the manager's global setting, which applies to all HQs and is not tied to
            // this entity.
            toggleComponent.Value(ParkingHQManager.IsPriorityEnabled());
            priorityRow.Add(toggleComponent);

            var toggleLabel = new Label(Loc("Use priority system"));
            priorityRow.Add(toggleLabel);

            _priorityToggle = toggleComponent;
            comps.Add(priorityRow);

            // Keeps the two toggles exclusive. Turning global priority on clears Zone Priority for
            // this HQ, both in the manager and in the UI.
            toggleComponent.OnValueChanged(v =>
            {
                if (v == _lastPriorityEnabled) return;
                Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                if (entity == null) return;
                if (entity.Prototype?.Id.Value != ParkingHouseData.ParkingHQId.Value) return;
                // _lastZonePriority is set before the zone toggle changes, so that toggle's echo
                // hits its own equality check and sends nothing.
                if (v && ParkingHQManager.GetZonePriority(entity.Id.Value))
                {
                    ParkingHQManager.SetZonePriority(entity.Id.Value, false);
                    _lastZonePriority = false;
                    _zonePriorityToggle?.Value(false);
                }
                _lastPriorityEnabled = v;
                ParkingHQManager.SetPriorityEnabled(v);
            });

            var zoneToggle = new Toggle(markdown: true);
            zoneToggle.Tooltip(Loc(ZonePriorityTooltipKey));
            priorityRow.Add(zoneToggle);
            var zoneLabel = new Label(Loc("Zone Priority"));
            priorityRow.Add(zoneLabel);
            _zonePriorityToggle = zoneToggle;

            // Zone Priority can be turned on only when HqHasCustomLogisticsZone is true for this
            // HQ; otherwise the toggle is forced back off.
            zoneToggle.OnValueChanged(v =>
            {
                if (v == _lastZonePriority) return;
                Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                if (entity == null) return;
                if (entity.Prototype?.Id.Value != ParkingHouseData.ParkingHQId.Value) return;
                // _lastZonePriority is not updated on this path, so the echo of Value(false)
                // returns at the equality check as long as the cache was already false.
                if (v && !ParkingHQManager.HqHasCustomLogisticsZone(entity.Id.Value))
                {
                    zoneToggle.Value(false);
                    return;
                }

                _lastZonePriority = v;
                ParkingHQManager.SetZonePriority(entity.Id.Value, v);
                // Turning Zone Priority on only unticks the global toggle in the UI. Setting
                // _lastPriorityEnabled first makes that toggle's echo return before it calls
                // SetPriorityEnabled.
                if (v)
                {
                    _lastPriorityEnabled = false;
                    _priorityToggle?.Value(false);
                }
            });

            // Keys without a representative prototype are skipped, so they get no row and are
            // never in _truckRows.
            var groupKeys = ParkingHQManager.GetEligibleGroupKeys();
            foreach (string groupKey in groupKeys)
            {
                var proto = ParkingHQManager.GetGroupRepresentative(groupKey);
                if (proto == null)
                    continue;

                var row = new Row(6.Px()).AlignItemsCenter();
                row.RootElement.style.marginTop    = 2f;
                row.RootElement.style.marginBottom = 2f;

                var icon = new Icon(proto, markedAsNew: false, shortTooltip: true);
                icon.Width(32.Px());
                icon.Height(32.Px());
                row.Add(icon);

                var rs = new TruckRow { GroupKey = groupKey };

                // Per-type caps use the same 0–50 range and rounding formatter as the overall
                // slider.
                var typeSlider = new Slider()
                    .Range(0f, 50f)
                    .ValueFormatter(Mafi.Option<System.Func<Mafi.Percent, LocStrFormatted>>.Create((Mafi.Percent pct) => Loc(
                        Mathf.RoundToInt(pct.ToFloat() * 50f).ToString()
                    )));
                typeSlider.Value(50f, animate: false);
                typeSlider.RootElement.style.flexGrow = 1f;
                rs.MaxSlider = typeSlider;
                row.Add(typeSlider);

                // The options are the integers 0 to 4. PriorityName turns each into a label, which
                // Loc then translates.
                var prioDropdown = new Dropdown<int>(
                    (val, index, isInDropdown) => new Label(Loc(PriorityName(val))));
                prioDropdown.SetOptions(new[] { 0, 1, 2, 3, 4 });
                prioDropdown.MinWidth(96f.Px());
                rs.PriorityDropdown = prioDropdown;
                row.Add(prioDropdown);

                _truckRows.Add(rs);
                comps.Add(row);

                // Each handler closes over its own row and key, so edits in one row change only
                // that group.
                string capturedGroupKey = groupKey;
                var capturedRs = rs;
                typeSlider.OnValueChanged((float oldV, float newV) =>
                {
                    int newMax = Mathf.RoundToInt(newV);
                    if (newMax == capturedRs.LastMax)
                    {
                        if (Mathf.Abs(newV - newMax) > 0.001f)
                            typeSlider.Value((float)newMax, animate: false);
                        return;
                    }
                    Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                    if (entity == null) return;
                    if (entity.Prototype?.Id.Value != ParkingHouseData.ParkingHQId.Value) return;
                    capturedRs.LastMax = newMax;
                    typeSlider.Value((float)newMax, animate: false);
                    ParkingHQManager.SetTypeMax(entity.Id.Value, capturedGroupKey, newMax);
                });

                // The dropdown passes the chosen integer straight to SetTypePriority. LastPriority
                // is updated before the entity checks.
                prioDropdown.OnValueChanged((val, index) =>
                {
                    if (val == capturedRs.LastPriority) return;
                    capturedRs.LastPriority = val;
                    Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                    if (entity == null) return;
                    if (entity.Prototype?.Id.Value != ParkingHouseData.ParkingHQId.Value) return;
                    ParkingHQManager.SetTypePriority(entity.Id.Value, capturedGroupKey, val);
                });
            }

            _typesPanel = AddPanelWithHeader(comps.ToArray());
            _typesPanel.Title(Loc("Truck Types"));
        }

        /// <summary>
        /// Values outside 0–4 fall back to their number as text, which Loc still passes through
        /// translation.
        /// </summary>
        private string PriorityName(int v)
        {
            switch (v)
            {
                case 0: return "Very Low";
                case 1: return "Low";
                case 2: return "Medium";
                case 3: return "High";
                case 4: return "Very High";
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Reloads every truck-mode control from the manager, sets each cache to the loaded value,
        /// and resets the fuel and service caches so those sections redraw fully.
        /// </summary>
        private void HqRefresh(Mafi.Core.Entities.Static.IStaticEntity entity)
        {
            int eid = entity.Id.Value;

            int maxAllowed = ParkingHQManager.GetMaxAllowed(eid);
            _allowedSlider.Value((float)maxAllowed, animate: false);
            _lastAllowed = maxAllowed;

            int parked = ParkingHQManager.GetParkedCount(eid);
            _lastParked = parked;
            // Same 100 cap as the slider handler. Storing it in _lastEffectiveCap lets
            // HqUpdateLiveValues skip when nothing changed.
            int effectiveMax = System.Math.Min(maxAllowed, 100);
            _lastEffectiveCap = effectiveMax;

            _countLabel.Value(BuildCountText(parked, effectiveMax));

            bool priorityEnabled = ParkingHQManager.IsPriorityEnabled();
            _lastPriorityEnabled = priorityEnabled;
            if (_priorityToggle != null)
            {
                _priorityToggle.Value(priorityEnabled);
                _priorityToggle.Tooltip(Loc("Use priority system"));
            }

            // If the HQ is not in a custom logistics zone but the manager still has Zone Priority
            // on, the flag is cleared and then read again. The UI therefore never shows the flag
            // on for an ineligible HQ.
            bool eligible       = ParkingHQManager.HqHasCustomLogisticsZone(eid);
            bool zonePriority = ParkingHQManager.GetZonePriority(eid);
            if (!eligible && zonePriority)
                ParkingHQManager.SetZonePriority(eid, false);
            zonePriority = ParkingHQManager.GetZonePriority(eid);
            _lastZonePriority = zonePriority;
            if (_zonePriorityToggle != null)
            {
                _zonePriorityToggle.Value(zonePriority);
                // Disabled when ineligible, with a tooltip saying why instead of the normal
                // explanation.
                _zonePriorityToggle.RootElement.SetEnabled(eligible);
                if (eligible)
                    _zonePriorityToggle.Tooltip(Loc(ZonePriorityTooltipKey));
                else
                    _zonePriorityToggle.Tooltip(Loc("Parking HQ must sit inside a drawn logistics zone for Zone Priority."));
            }

            foreach (var rs in _truckRows)
            {
                int typeMax = ParkingHQManager.GetTypeMax(eid, rs.GroupKey);
                rs.LastMax = typeMax;
                rs.MaxSlider.Value((float)typeMax, animate: false);

                int typePriority = ParkingHQManager.GetTypePriority(eid, rs.GroupKey);
                rs.LastPriority = typePriority;
                // notify: false keeps this load from calling the dropdown handler and writing the
                // same value back.
                rs.PriorityDropdown.SetValue(typePriority, notify: false);
            }

            // Resetting to -1 makes every row differ from its cache, so HqUpdateFuelValues redraws
            // all of them.
            foreach (var fr in _fuelRows)
                fr.LastQty = -1;
            HqUpdateFuelValues(eid);

            // Same reset for the service caches, forcing the slider, info line and worker tile to
            // redraw.
            _lastServicePct       = -1;
            _lastServiceInfoPct   = -1;
            _lastServiceMechanics = -1;
            UpdateServiceValues(isExcavator: false, eid);
        }

        /// <summary>
        /// Called by the poll. Exits without touching the UI when parked count, setting and capped
        /// maximum all match the caches. The slider is moved only when the setting itself changed,
        /// so a change in parked count alone updates just the label.
        /// </summary>
        private void HqUpdateLiveValues(int eid)
        {
            int parked = ParkingHQManager.GetParkedCount(eid);
            int maxAllowed = ParkingHQManager.GetMaxAllowed(eid);
            int effectiveMax = System.Math.Min(maxAllowed, 100);

            if (parked == _lastParked && maxAllowed == _lastAllowed && effectiveMax == _lastEffectiveCap)
                return;

            _lastParked = parked;
            _lastEffectiveCap = effectiveMax;
            if (maxAllowed != _lastAllowed)
            {
                _lastAllowed = maxAllowed;
                _allowedSlider.Value((float)maxAllowed, animate: false);
            }
            _countLabel.Value(BuildCountText(parked, effectiveMax));
        }

        /// <summary>
        /// Excavator counterpart of HqBuildPanels, using the 0–30 range and 30 as the default and
        /// placeholder maximum. The count label shows the setting with no 100 cap.
        /// </summary>
        private void ExcBuildPanels()
        {
            _countLabel = new Label(BuildCountText(0, 30));
            _countLabel.FontSize(18);
            _countLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
            _countLabel.RootElement.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            _countLabel.RootElement.style.marginTop = 6f;
            _countLabel.RootElement.style.marginBottom = 8f;

            _allowedSlider = new Slider()
                .Range(0f, 30f)
                .Label(Loc("Allowed"))
                .ValueFormatter(Mafi.Option<System.Func<Mafi.Percent, LocStrFormatted>>.Create((Mafi.Percent pct) => Loc(
                    Mathf.RoundToInt(pct.ToFloat() * 30f).ToString()
                )));

            _allowedSlider.Value(30f, animate: false);

            _panel = AddPanelWithHeader(
                _countLabel,
                _allowedSlider
            );
            _panel.Title(Loc("Parking"));

            _allowedSlider.OnValueChanged((float oldV, float newV) =>
            {
                int newAllowed = Mathf.RoundToInt(newV);
                if (newAllowed == _lastAllowed)
                {
                    if (Mathf.Abs(newV - newAllowed) > 0.001f)
                        _allowedSlider.Value((float)newAllowed, animate: false);
                    return;
                }
                Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                if (entity == null) return;
                if (entity.Prototype?.Id.Value != ExcavatorParkingData.ExcavatorParkingId.Value) return;

                _lastAllowed = newAllowed;
                _allowedSlider.Value((float)newAllowed, animate: false);

                int eid = entity.Id.Value;
                ExcavatorParkingManager.SetMaxAllowed(eid, newAllowed);
                int parked = ExcavatorParkingManager.GetParkedCount(eid);
                _lastParked = parked;
                // The label shows newAllowed itself; the range 0–30 keeps it well below 100.
                _countLabel.Value(BuildCountText(parked, newAllowed));
            });

            ExcBuildTypesPanel();
            ExcBuildFuelPanel();
            BuildServicePanel(true);

            // Same polling pattern as truck mode, using the excavator prototype check and the
            // excavator update methods.
            _countLabel.Schedule.Execute(() =>
            {
                try
                {
                    var ent = Entity;
                    if (ent == null) return;
                    if (ent.Prototype?.Id.Value != ExcavatorParkingData.ExcavatorParkingId.Value) return;
                    int eid = ent.Id.Value;
                    ExcUpdateLiveValues(eid);
                    ExcUpdateFuelValues(eid);
                    UpdateServiceValues(isExcavator: true, eid);
                }
                catch { }
            }).Every(5);
        }

        /// <summary>
        /// Like HqBuildFuelPanel, but both SyntheticDiesel and Battery rows are skipped when the
        /// excavator manager has no product for them. The label ids use the GPP_EXP_FUEL_ prefix.
        /// </summary>
        private void ExcBuildFuelPanel()
        {
            var fuelKeys = new[] { "Diesel", "SyntheticDiesel", "Hydrogen", "Battery" };
            var comps = new List<UiComponent>();
            foreach (var k in fuelKeys)
            {
                if (k == "SyntheticDiesel" && ExcavatorParkingManager.GetFuelProto("SyntheticDiesel") == null) continue;
                if (k == "Battery" && ExcavatorParkingManager.GetFuelProto("Battery") == null) continue;

                var row = new Row(6.Px()).AlignItemsCenter();
                row.RootElement.style.marginTop = 2f;
                row.RootElement.style.marginBottom = 2f;

                var proto = ExcavatorParkingManager.GetFuelProto(k);
                if (proto != null)
                {
                    var icon = new Icon(proto, markedAsNew: false, shortTooltip: true);
                    icon.Width(32.Px());
                    icon.Height(32.Px());
                    row.Add(icon);
                }

                var bar = new ProgressBar();
                bar.Value(0.Percent());
                bar.RootElement.style.flexGrow = 1f;
                row.Add(bar);

                int maxFuel = 800;
                var qtyLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr("GPP_EXP_FUEL_" + k, $"0 / {maxFuel}").AsFormatted);
                qtyLabel.MinWidth(80.Px());
                qtyLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleRight);
                row.Add(qtyLabel);

                _fuelRows.Add(new FuelRow { Key = k, Bar = bar, QtyLabel = qtyLabel });
                comps.Add(row);
            }

            _fuelPanel = AddPanelWithHeader(comps.ToArray());
            _fuelPanel.Title(Loc("Fuel Storage"));
        }

        /// <summary>
        /// Same change-only redraw and truncating percentage as HqUpdateFuelValues. For example,
        /// 400 gives 400 × 100 / 800 = 50. The bar's value is set, but ApplyFuelBarGradient is not
        /// called on this path.
        /// </summary>
        private void ExcUpdateFuelValues(int eid)
        {
            var st = ExcavatorParkingManager.GetFuelState(eid);
            if (st == null) return;
            int max = 800;
            foreach (var fr in _fuelRows)
            {
                Mafi.Core.Entities.Static.ProductBuffer pb = null;
                if (fr.Key == "Diesel") pb = st.Diesel;
                else if (fr.Key == "SyntheticDiesel") pb = st.SyntDiesel;
                else if (fr.Key == "Hydrogen") pb = st.Hydrogen;
                else if (fr.Key == "Battery") pb = st.Battery;

                int qty = pb != null ? pb.Quantity.Value : 0;
                if (qty != fr.LastQty)
                {
                    fr.LastQty = qty;
                    int pct = max > 0 ? Mathf.Clamp(qty * 100 / max, 0, 100) : 0;
                    fr.Bar.Value(pct.Percent());
                    fr.QtyLabel.Value(LocalizationManager.CreateAlreadyLocalizedStr("GPP_EXP_FUEL_" + fr.Key + "_" + qty, $"{qty} / {max}").AsFormatted);
                }
            }
        }

        /// <summary>
        /// Excavator counterpart of HqBuildTypesPanel with the same toggle exclusivity, excavator
        /// tooltips and 0–30 per-type sliders, filling _excavatorRows.
        /// </summary>
        private void ExcBuildTypesPanel()
        {
            var comps = new List<UiComponent>();

            var priorityRow = new Row(6.Px()).AlignItemsCenter();
            priorityRow.RootElement.style.marginTop    = 4f;
            priorityRow.RootElement.style.marginBottom = 6f;

            var toggleComponent = new Toggle(markdown: true);
            toggleComponent.Value(ExcavatorParkingManager.IsPriorityEnabled());
            priorityRow.Add(toggleComponent);

            var toggleLabel = new Label(Loc("Use priority system"));
            priorityRow.Add(toggleLabel);

            _priorityToggle = toggleComponent;
            comps.Add(priorityRow);

            // Turning global priority on clears this HQ's Zone Priority first, setting
            // _lastZonePriority so the zone toggle's echo is ignored.
            toggleComponent.OnValueChanged(v =>
            {
                if (v == _lastPriorityEnabled) return;
                Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                if (entity == null) return;
                if (entity.Prototype?.Id.Value != ExcavatorParkingData.ExcavatorParkingId.Value) return;
                if (v && ExcavatorParkingManager.GetZonePriority(entity.Id.Value))
                {
                    ExcavatorParkingManager.SetZonePriority(entity.Id.Value, false);
                    _lastZonePriority = false;
                    _zonePriorityToggle?.Value(false);
                }
                _lastPriorityEnabled = v;
                ExcavatorParkingManager.SetPriorityEnabled(v);
            });

            var zoneToggle = new Toggle(markdown: true);
            zoneToggle.Tooltip(Loc(ExcZonePriorityTooltipKey));
            priorityRow.Add(zoneToggle);
            var zoneLabel = new Label(Loc("Zone Priority"));
            priorityRow.Add(zoneLabel);
            _zonePriorityToggle = zoneToggle;

            // Zone Priority is refused without a custom logistics zone. Turning it on unticks the
            // global toggle in the UI only, with the cache set first so that echo sends nothing.
            zoneToggle.OnValueChanged(v =>
            {
                if (v == _lastZonePriority) return;
                Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                if (entity == null) return;
                if (entity.Prototype?.Id.Value != ExcavatorParkingData.ExcavatorParkingId.Value) return;
                if (v && !ExcavatorParkingManager.HqHasCustomLogisticsZone(entity.Id.Value))
                {
                    zoneToggle.Value(false);
                    return;
                }

                _lastZonePriority = v;
                ExcavatorParkingManager.SetZonePriority(entity.Id.Value, v);
                if (v)
                {
                    _lastPriorityEnabled = false;
                    _priorityToggle?.Value(false);
                }
            });

            // Groups whose representative prototype is null get no row.
            var eligibleKeys = ExcavatorParkingManager.GetEligibleGroupKeys();
            foreach (var key in eligibleKeys)
            {
                var proto = ExcavatorParkingManager.GetGroupRepresentative(key);
                if (proto == null) continue;

                var row = new Row(6.Px()).AlignItemsCenter();
                row.RootElement.style.marginTop = 2f;
                row.RootElement.style.marginBottom = 2f;

                var icon = new Icon(proto, markedAsNew: false, shortTooltip: true);
                icon.Width(32.Px());
                icon.Height(32.Px());
                row.Add(icon);

                var rs = new ExcavatorRow { GroupKey = key };

                var typeSlider = new Slider()
                    .Range(0f, 30f)
                    .ValueFormatter(Mafi.Option<System.Func<Mafi.Percent, LocStrFormatted>>.Create((Mafi.Percent pct) => Loc(
                        Mathf.RoundToInt(pct.ToFloat() * 30f).ToString()
                    )));
                typeSlider.Value(30f, animate: false);
                typeSlider.RootElement.style.flexGrow = 1f;
                rs.MaxSlider = typeSlider;
                row.Add(typeSlider);

                var prioDropdown = new Dropdown<int>(
                    (val, index, isInDropdown) => new Label(Loc(PriorityName(val))));
                prioDropdown.SetOptions(new[] { 0, 1, 2, 3, 4 });
                prioDropdown.MinWidth(96f.Px());
                rs.PriorityDropdown = prioDropdown;
                row.Add(prioDropdown);

                _excavatorRows.Add(rs);
                comps.Add(row);

                string capturedGroupKey = key;
                var capturedRs = rs;
                typeSlider.OnValueChanged((float oldV, float newV) =>
                {
                    int newMax = Mathf.RoundToInt(newV);
                    if (newMax == capturedRs.LastMax)
                    {
                        if (Mathf.Abs(newV - newMax) > 0.001f)
                            typeSlider.Value((float)newMax, animate: false);
                        return;
                    }
                    Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                    if (entity == null) return;
                    if (entity.Prototype?.Id.Value != ExcavatorParkingData.ExcavatorParkingId.Value) return;
                    capturedRs.LastMax = newMax;
                    typeSlider.Value((float)newMax, animate: false);
                    ExcavatorParkingManager.SetTypeMax(entity.Id.Value, capturedGroupKey, newMax);
                });

                prioDropdown.OnValueChanged((val, index) =>
                {
                    if (val == capturedRs.LastPriority) return;
                    capturedRs.LastPriority = val;
                    Mafi.Core.Entities.Static.IStaticEntity entity = Entity;
                    if (entity == null) return;
                    if (entity.Prototype?.Id.Value != ExcavatorParkingData.ExcavatorParkingId.Value) return;
                    ExcavatorParkingManager.SetTypePriority(entity.Id.Value, capturedGroupKey, val);
                });
            }

            _typesPanel = AddPanelWithHeader(comps.ToArray());
            _typesPanel.Title(Loc("Excavator Types"));
        }

        /// <summary>
        /// Reloads all excavator-mode controls from ExcavatorParkingManager, clearing an ineligible
        /// Zone Priority flag as HqRefresh does, and forces the fuel and service sections to
        /// redraw.
        /// </summary>
        private void ExcRefresh(Mafi.Core.Entities.Static.IStaticEntity entity)
        {
            int eid = entity.Id.Value;

            int maxAllowed = ExcavatorParkingManager.GetMaxAllowed(eid);
            _allowedSlider.Value((float)maxAllowed, animate: false);
            _lastAllowed = maxAllowed;

            int parked = ExcavatorParkingManager.GetParkedCount(eid);
            _lastParked = parked;
            // With no cap applied, a setting of 25 and 7 parked shows "Parked: 7/25".
            _countLabel.Value(BuildCountText(parked, maxAllowed));

            bool priorityEnabled = ExcavatorParkingManager.IsPriorityEnabled();
            _lastPriorityEnabled = priorityEnabled;
            if (_priorityToggle != null)
            {
                _priorityToggle.Value(priorityEnabled);
                _priorityToggle.Tooltip(Loc("Use priority system"));
            }

            bool eligible       = ExcavatorParkingManager.HqHasCustomLogisticsZone(eid);
            bool zonePriority = ExcavatorParkingManager.GetZonePriority(eid);
            // The flag is cleared in the manager, then read again so the toggle shows the stored
            // state.
            if (!eligible && zonePriority)
                ExcavatorParkingManager.SetZonePriority(eid, false);
            zonePriority = ExcavatorParkingManager.GetZonePriority(eid);
            _lastZonePriority = zonePriority;
            if (_zonePriorityToggle != null)
            {
                _zonePriorityToggle.Value(zonePriority);
                _zonePriorityToggle.RootElement.SetEnabled(eligible);
                if (eligible)
                    _zonePriorityToggle.Tooltip(Loc(ExcZonePriorityTooltipKey));
                else
                    _zonePriorityToggle.Tooltip(Loc("Excavator HQ must sit inside a drawn logistics zone for Zone Priority."));
            }

            foreach (var rs in _excavatorRows)
            {
                int typeMax = ExcavatorParkingManager.GetTypeMax(eid, rs.GroupKey);
                rs.LastMax = typeMax;
                rs.MaxSlider.Value((float)typeMax, animate: false);

                int typePriority = ExcavatorParkingManager.GetTypePriority(eid, rs.GroupKey);
                rs.LastPriority = typePriority;
                rs.PriorityDropdown.SetValue(typePriority, notify: false);
            }

            foreach (var fr in _fuelRows)
                fr.LastQty = -1;
            ExcUpdateFuelValues(eid);

            _lastServicePct       = -1;
            _lastServiceInfoPct   = -1;
            _lastServiceMechanics = -1;
            UpdateServiceValues(isExcavator: true, eid);
        }

        /// <summary>
        /// Excavator poll step. It skips when both parked count and setting match their caches,
        /// moves the slider only when the setting changed, and otherwise only rewrites the label.
        /// </summary>
        private void ExcUpdateLiveValues(int eid)
        {
            int parked = ExcavatorParkingManager.GetParkedCount(eid);
            int maxAllowed = ExcavatorParkingManager.GetMaxAllowed(eid);

            if (parked == _lastParked && maxAllowed == _lastAllowed)
                return;

            _lastParked = parked;
            if (maxAllowed != _lastAllowed)
            {
                _lastAllowed = maxAllowed;
                _allowedSlider.Value((float)maxAllowed, animate: false);
            }
            _countLabel.Value(BuildCountText(parked, maxAllowed));
        }
    }
}
