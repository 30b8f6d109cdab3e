/*
 * Runs the mod's screens and views through the game's own UI with both mods loaded. This covers
 * the truck HQ's inspector, HUD and door, the warehouse's extra product slots, the bridge host's
 * texture and the build menu's icons and popups. Each test loads its own game under a temporary
 * folder and terminates it in a finally block, as the class has no Dispose. GameUiLast orders the
 * test collections so this one runs after all the others, and the assembly attribute makes xUnit
 * use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Roads;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.Ui.Toolbar;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("GameplayPP.Tests.GameUiLast", "GameplayPP.Tests")]

namespace GameplayPP.Tests
{
    /// <summary>
    /// Runs the game UI tests after the others: the mod makes each recoloured icon once per
    /// process, and the game's build menu asks them all, so the tests that recolour icons from
    /// their own art run first.
    /// </summary>
    public class GameUiLast : ITestCollectionOrderer
    {
        /// <summary>
        /// OrderBy sorts false before true, so every collection but "Game UI" comes first, in the
        /// order given, since OrderBy is stable.
        /// </summary>
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName == "Game UI");
    }

    /// <summary>The mod's screens and views as the player meets them in the game's UI.</summary>
    [Collection("Game UI")]
    public class GameUiTests
    {
        /// <summary>The mod folder laid out from the build output, both mods loaded.</summary>
        private static StandInGame LoadedGame()
        {
            // Everything the game writes goes under a fresh temporary folder. That covers the
            // config directory through XDG_CONFIG_HOME, the laid-out mod folder and the helicopter
            // mod's own folder.
            string root = Directory.CreateTempSubdirectory("gpp-gameui-").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
            string modFolder = GameActions.LayOutModFolder(root);
            var game = new StandInGame(modFolder);
            game.Load(new CargoHelicopterMod(new ModManifest("CargoHelicopter", Directory.CreateDirectory(Path.Combine(root, "heli")).FullName)),
                new GameplayPPMod(new ModManifest("GameplayPP", modFolder)));
            return game;
        }

        /// <summary>
        /// Both Tree overloads walk depth-first, an element before its children, so a search over
        /// them sees the whole subtree.
        /// </summary>
        private static IEnumerable<VisualElement> Tree(VisualElement e) => new[] { e }.Concat(e.Children().SelectMany(Tree));

        private static IEnumerable<UiComponent> Tree(UiComponent c) => new[] { c }.Concat(c.Children.SelectMany(Tree));

        private static Storage BuildStorage(StandInGame game, Proto.ID id, int x) =>
            game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(id), new Tile2i(x, 40));

        [Fact]
        public void An_open_truck_hq_inspector_counts_the_trucks_as_they_park_and_leave()
        {
            StandInGame game = LoadedGame();
            try
            {
                Storage hq = BuildStorage(game, ParkingHouseData.ParkingHQId, 40);
                Assert.True(game.Inspect(hq));
                var inspector = (ParkingInspector)game.InspectorsManager.ActiveInspector.Value;
                // Count looks up the label starting with "Parked" on every call, so it reads what
                // the latest frame drew.
                string Count() => Tree(inspector.RootElement).OfType<UnityEngine.UIElements.Label>().Single(l => l.text.StartsWith("Parked")).text;
                game.Build<Truck>(game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID("TruckHeavyHauler")), new Tile2i(60, 40));
                // Up to 60 rounds of 10 steps and a frame run, stopping once the truck parks. The
                // extra frame then lets the label catch up, showing 1 parked against an allowance
                // of 50.
                for (int i = 0; i < 60 && ParkingHQManager.GetParkedCount(hq.Id.Value) == 0; i++) { game.Step(10); game.Frame(1); }
                game.Frame(1);
                Assert.Equal("Parked: 1/50", Count());

                // The player drags the allowance to 0: the truck is sent away and the label follows.
                Tree(inspector).OfType<Mafi.Unity.UiToolkit.Library.Slider>().First().Value(0f);
                // Five rounds of steps and frames carry the release through to the manager and the
                // label, which now shows 0 of an allowance of 0.
                for (int i = 0; i < 5; i++) { game.Step(10); game.Frame(1); }
                Assert.Equal(0, ParkingHQManager.GetParkedCount(hq.Id.Value));
                Assert.Equal("Parked: 0/0", Count());
            }
            finally { game.Terminate(); }
        }

        /// <summary>The warehouse's first extra slot in its open inspector: its picker and its four sliders.</summary>
        private static (SingleProductPickerUi Picker, BufferSlider[] Sliders) FirstSlot(StandInGame game, Storage warehouse)
        {
            // "Stored product 2" is the warehouse's second product, its first extra slot. One
            // frame lays out that slot's sliders, which are collected from the picker's parent in
            // tree order.
            SingleProductPickerUi picker = GameActions.Control<SingleProductPickerUi>(game, warehouse, "Stored product 2");
            game.Frame(1);
            return (picker, Tree(picker.Parent).OfType<BufferSlider>().ToArray());
        }

        private static void Pick(SingleProductPickerUi picker, ProductProto product)
        {
            // Picking opens the options column and clicks the icon whose proto is the product;
            // Single throws if the product is not offered.
            GameActions.Click(picker.OpenButton);
            GameActions.Click(picker.OptionsColumn.Children.OfType<Icon>().Single(i => i.Proto == product));
        }

        [Fact]
        public void A_warehouse_slot_picked_in_its_inspector_takes_a_dragged_import_step_and_clears()
        {
            StandInGame game = LoadedGame();
            try
            {
                Storage wh = BuildStorage(game, WarehouseData.WarehouseId, 40);
                var (picker, sliders) = FirstSlot(game, wh);
                ProductProto steel = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Steel);
                sliders[2].Drag(6);   // no product yet: the slider is disabled
                Assert.Equal(0, sliders[2].Step);

                Pick(picker, steel);
                game.Frame(1);
                // With steel picked and a frame passed, the third slider takes the drag. The
                // warehouse's extra buffer 0 then holds steel with import step 6.
                sliders[2].Drag(6);
                Assert.Equal((steel, 6), (WarehouseData.GetExtraBuffer(wh.Id.Value, 0).Product, WarehouseData.GetExtraBuffer(wh.Id.Value, 0).ImportStep));

                // Clearing removes the slot's buffer altogether. After a frame the slider is
                // disabled again.
                GameActions.Click(picker.ClearButton);
                Assert.Null(WarehouseData.GetExtraBuffer(wh.Id.Value, 0));
                game.Frame(1);
                Assert.False(sliders[2].Enabled);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_cheat_fill_set_in_the_storage_inspector_fills_the_warehouse_slots_too()
        {
            StandInGame game = LoadedGame();
            try
            {
                Storage wh = BuildStorage(game, WarehouseData.WarehouseId, 40);
                var (picker, _) = FirstSlot(game, wh);
                Pick(picker, game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Steel));
                var inspector = (StorageInspector)game.InspectorsManager.ActiveInspector.Value;

                // The cheat mode set in the game's storage inspector reaches the extra slot after
                // one step. PlaceFull fills it to its capacity, and KeepEmpty empties it.
                inspector.CheatMode.SetValue(Storage.StorageCheatMode.PlaceFull);
                game.Step(1);
                WarehouseData.SecondaryBuffer slot = WarehouseData.GetExtraBuffer(wh.Id.Value, 0);
                Assert.Equal(slot.Capacity, slot.Quantity);

                inspector.CheatMode.SetValue(Storage.StorageCheatMode.KeepEmpty);
                game.Step(1);
                Assert.Equal(0, slot.Quantity.Value);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_buffer_slider_shows_no_hover_while_a_picker_column_is_open()
        {
            StandInGame game = LoadedGame();
            try
            {
                var (picker, sliders) = FirstSlot(game, BuildStorage(game, WarehouseData.WarehouseId, 40));
                // With the picker's column open, hovering the first slider shows no hover info.
                // Picking closes the column, and the same hover then shows it.
                GameActions.Click(picker.OpenButton);
                sliders[0].RootElement.SendEvent(new MouseEnterEvent());
                Assert.False(sliders[0].IsHoverInfoShown);

                Pick(picker, game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Steel));   // picking closes the column
                sliders[0].RootElement.SendEvent(new MouseEnterEvent());
                Assert.True(sliders[0].IsHoverInfoShown);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void The_truck_hq_hud_moves_by_a_ctrl_drag_and_hides_while_paused_or_a_menu_is_open()
        {
            StandInGame game = LoadedGame();
            try
            {
                BuildStorage(game, ParkingHouseData.ParkingHQId, 40);
                game.Step(10);
                game.Frame(1);
                // After a step and a frame the HUD is found by its name anywhere in the UI panel's
                // visual tree, and it starts shown.
                VisualElement hud = Tree(game.UiRoot.Panel.visualTree).Single(e => e.name == "parkingHqOverlay");
                Assert.Equal(DisplayStyle.Flex, hud.resolvedStyle.display);

                // The drag is made with left Ctrl held. The key is released in finally, so a
                // failed send does not leave it held for later tests.
                Input.SetKey(KeyCode.LeftControl, true);
                try
                {
                    // One pointer with id 1 goes down, moves by (300, 200) and comes up. The HUD's
                    // left and top must then read 312 and 340.
                    hud.SendEvent(new PointerDownEvent { pointerId = 1, position = new Vector3(20, 150) });
                    hud.SendEvent(new PointerMoveEvent { pointerId = 1, position = new Vector3(320, 350) });
                    hud.SendEvent(new PointerUpEvent { pointerId = 1, position = new Vector3(320, 350) });
                }
                finally { Input.SetKey(KeyCode.LeftControl, false); }
                Assert.Equal((312f, 340f), (hud.style.left.value, hud.style.top.value));

                // Opening the game menu hides the HUD, and so does pausing. Each change needs a
                // frame before resolvedStyle shows it, and the HUD is shown again once neither
                // holds.
                game.SetGameMenuOpen(true);
                game.Frame(1);
                Assert.Equal(DisplayStyle.None, hud.resolvedStyle.display);
                game.SetGameMenuOpen(false);
                game.SetPaused(true);
                game.Frame(1);
                Assert.Equal(DisplayStyle.None, hud.resolvedStyle.display);
                game.SetPaused(false);
                game.Frame(1);
                Assert.Equal(DisplayStyle.Flex, hud.resolvedStyle.display);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void The_truck_hq_entry_door_opens_while_a_truck_drives_in_and_closes_behind_it()
        {
            StandInGame game = LoadedGame();
            try
            {
                Storage hq = BuildStorage(game, ParkingHouseData.ParkingHQId, 40);
                // The first Animator in the HQ's view is taken as the entry door.
                Animator entry = game.ViewOf(hq).GetComponentsInChildren<Animator>().First();
                game.Build<Truck>(game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID("TruckHeavyHauler")), new Tile2i(60, 40));
                float widest = 0f;
                // The widest normalized time over the approach is kept, so a door already shut
                // again by the time the truck parks still counts as opened.
                for (int i = 0; i < 60 && ParkingHQManager.GetParkedCount(hq.Id.Value) == 0; i++)
                {
                    game.Step(10);
                    game.Frame(30);
                    widest = Math.Max(widest, entry.CurrentNormalizedTime);
                }
                Assert.True(widest > 0.5f, "the entry door opened");
                // After 100 more steps and 200 frames the door is back at 0, closed behind the
                // truck.
                game.Step(100);
                game.Frame(200);
                Assert.Equal(0f, entry.CurrentNormalizedTime);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void The_bridge_port_host_model_gets_the_hub_texture()
        {
            StandInGame game = LoadedGame();
            try
            {
                // A host is built beside a bridge's entrance.
                game.Build<BridgeRoadEntity>(game.ProtosDb.GetOrThrow<BridgeRoadProto>(new Proto.ID("BridgeTrussEntrance")), new Tile2i(43, 40));
                Storage host = BuildStorage(game, BridgePortHostData.BridgePortHostId, 40);
                game.Frame(1);
                // The model is the first renderer that is neither the sign nor the entity icon. It
                // must use the Standard shader with the very texture
                // BridgePortHostVisualPatch.GetTexture returns.
                Renderer model = game.ViewOf(host).GetComponentsInChildren<Renderer>().First(r => r.gameObject.name != "sign" && r.gameObject.name != "EntityIcon");
                Assert.Equal("Standard", model.sharedMaterial.shader.name);
                Assert.Same(BridgePortHostVisualPatch.GetTexture(), model.sharedMaterial.mainTexture);
                game.Remove(host);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void Every_mod_building_and_category_shows_an_icon_in_the_build_menu()
        {
            StandInGame game = LoadedGame();
            try
            {
                // A separate ProtosDb holding only the base game data tells the two apart: any
                // build menu item whose proto it lacks comes from a mod.
                var vanilla = new ProtosDb();
                new ProtoRegistrator(vanilla).RegisterData<BaseData>();
                BuildMenu menu = game.OpenBuildMenu();
                BuildMenu.Item[] mods = menu.Items.Where(i => !vanilla.TryGetProto(i.Proto.Id, out Proto _)).ToArray();
                // Requiring the truck HQ among the mod items keeps the empty check from passing on
                // an empty list. On failure it names the ids of the items with no icon.
                Assert.Contains(mods, i => i.Proto.Id == ParkingHouseData.ParkingHQId);
                Assert.Empty(mods.Where(i => i.Icon == null).Select(i => i.Proto.Id.Value));
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_storage_popup_lists_its_trucks_in_a_wrapping_row()
        {
            StandInGame game = LoadedGame();
            try
            {
                BuildMenu menu = game.OpenBuildMenu();
                // Hovering the warehouse item opens its popup, whose single child is the row of
                // trucks. The heavy hauler must be in that row, and the row must wrap.
                menu.Items.Single(i => i.Proto.Id == WarehouseData.WarehouseId).RootElement.SendEvent(new MouseEnterEvent());
                var trucks = (Row)menu.Popup.Children.Single();
                Assert.Contains(trucks.Children, c => c.RootElement.name == "TruckHeavyHauler");
                Assert.Equal(Wrap.Wrap, trucks.RootElement.style.flexWrap.value);
            }
            finally { game.Terminate(); }
        }
    }
}
