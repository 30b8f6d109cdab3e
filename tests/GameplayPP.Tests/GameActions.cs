using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CargoHelicopter;
using KeybindFramework;
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using TweaksPP;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>What the tests do as the player does: start a game with both mods, build, and find an open inspector's controls.</summary>
    internal static class GameActions
    {
        /// <summary>
        /// The tests' process is a game with the two optional mods installed: the game has their assemblies loaded
        /// before any game starts (Gameplay++ looks them up once per process); each game loads their mods or not.
        /// </summary>
        [ModuleInitializer]
        internal static void InstallOptionalMods()
        {
            _ = typeof(KeybindFrameworkApi).Assembly;
            _ = typeof(TweaksPPManager).Assembly;
        }

        /// <summary>Loads the mods given (optional mods loaded first), then the helicopter mod and Gameplay++ from the game's mod folder, as the host starts them.</summary>
        internal static StandInGame LoadMods(this StandInGame game, params IMod[] loadedFirst)
        {
            game.Load(loadedFirst.Append(new CargoHelicopterMod(new ModManifest("CargoHelicopter", game.ModFolder)))
                .Append(new GameplayPPMod(new ModManifest("GameplayPP", game.ModFolder))).ToArray());
            return game;
        }

        /// <summary>A new game of the name with both mods, its mod folder and the player's settings in a fresh temporary folder.</summary>
        internal static StandInGame NewGame(string prefix, string gameName = "StandInGame")
        {
            string root = Directory.CreateTempSubdirectory(prefix).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
            return new StandInGame(Directory.CreateDirectory(Path.Combine(root, "GameplayPP")).FullName, gameName).LoadMods();
        }

        /// <summary>The mod folder under root as the game finds the mod, laid out from the build output: its art (Assets/) and icons (GameplayPP/Icons/).</summary>
        internal static string LayOutModFolder(string root)
        {
            string output = Path.GetDirectoryName(typeof(GameplayPPMod).Assembly.Location), modFolder = Path.Combine(root, "GameplayPP");
            foreach (string file in new[] { "Assets", "GameplayPP" }.SelectMany(d => Directory.GetFiles(Path.Combine(output, d), "*", SearchOption.AllDirectories)))
            {
                string target = Path.Combine(modFolder, Path.GetRelativePath(output, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return modFolder;
        }

        internal static T Build<T>(StandInGame game, Proto.ID id, int x, int y, Direction90 rotation = default) where T : Entity =>
            game.Build<T>(game.ProtosDb.GetOrThrow<EntityProto>(id), new Tile2i(x, y), rotation);

        internal static ProductProto Product(StandInGame game, ProductProto.ID id) => game.ProtosDb.GetOrThrow<ProductProto>(id);

        internal static IEnumerable<UiComponent> Descendants(UiComponent c) => c.Children.SelectMany(k => Descendants(k).Prepend(k));

        /// <summary>The player clicks the control.</summary>
        internal static void Click(UiComponent c) => c.RootElement.SendEvent(new UnityEngine.UIElements.ClickEvent());

        /// <summary>The player clicks the entity, then the button of its inspector that reads the text.</summary>
        internal static void ClickButton(StandInGame game, IEntity entity, string text)
        {
            Assert.True(game.Inspect(entity));
            Click(Descendants((UiComponent)game.InspectorsManager.ActiveInspector.Value).OfType<Label>().Single(l => l.Text == text));
        }

        /// <summary>The player clicks the entity and finds the control of type T in the panel with the title.</summary>
        internal static T Control<T>(StandInGame game, IEntity entity, string panelTitle) where T : UiComponent
        {
            Assert.True(game.Inspect(entity));
            var inspector = (UiComponent)game.InspectorsManager.ActiveInspector.Value;
            PanelWithHeader panel = Descendants(inspector).OfType<PanelWithHeader>().Single(p => p.TitleText.Value == panelTitle);
            return Descendants(panel).OfType<T>().First();
        }

        /// <summary>The player picks the storage's product in its storage panel.</summary>
        internal static void PickProduct(StandInGame game, Storage storage, ProductProto.ID product) =>
            Assert.True(Control<SingleProductPickerUi>(game, storage, "Storage").Select(Product(game, product)));

        /// <summary>A storage stocked as the game's production would: the player picks its product and keeps it full by cheat mode for a step, so it holds its capacity.</summary>
        internal static void Stock(StandInGame game, Storage storage, ProductProto.ID product)
        {
            PickProduct(game, storage, product);
            var cheat = ((StorageInspector)game.InspectorsManager.ActiveInspector.Value).CheatMode;
            cheat.SetValue(Storage.StorageCheatMode.PlaceFull);
            game.Step();
            cheat.SetValue(Storage.StorageCheatMode.None);
        }

        /// <summary>A plain fluid tank built at x, y, stocked full (300) of the product if one is given.</summary>
        internal static Storage Tank(StandInGame game, int x, int y, ProductProto.ID? stocked = null)
        {
            Storage tank = Build<Storage>(game, Mafi.Base.Ids.Buildings.StorageFluidT2, x, y);
            if (stocked.HasValue) Stock(game, tank, stocked.Value);
            return tank;
        }

        /// <summary>The player drags the truck import slider (or the export slider) in the storage's storage panel.</summary>
        internal static void DragTruckSlider(StandInGame game, Storage storage, bool export, int step) =>
            Control<BufferWithSlider>(game, storage, "Storage").Children.OfType<BufferSlider>().ElementAt(export ? 1 : 0).Drag(step);

        /// <summary>The player clicks the HQ and turns its Zone Priority toggle on.</summary>
        internal static void TurnOnZonePriority(StandInGame game, IEntity hq)
        {
            Assert.True(game.Inspect(hq));
            Descendants((UiComponent)game.InspectorsManager.ActiveInspector.Value).OfType<Row>()
                .Single(r => r.Children.OfType<Label>().Any(l => l.Text == "Zone Priority")).Children.OfType<Toggle>().Last().Value(true);
        }
    }
}
