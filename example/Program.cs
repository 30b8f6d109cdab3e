// The host's part of running Gameplay++: lays out a mod folder from the build output, loads the cargo
// helicopter mod and then Gameplay++ into the stand-in game, builds a Truck HQ and three trucks, runs it,
// saves once, opens the build menu, ends it, and prints what the HQ did, the prototypes the mod registered,
// the category icon the build menu shows and the side files it wrote.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using GameplayPP;
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using StandIn;

string buildOutput = Path.GetDirectoryName(typeof(GameplayPPMod).Assembly.Location);
string root = Directory.CreateTempSubdirectory("gameplaypp-example-").FullName;
string modFolder = Path.Combine(root, "Mods", "GameplayPP");
string heliFolder = Directory.CreateDirectory(Path.Combine(root, "Mods", "CargoHelicopter")).FullName;
// The mod's files as the game finds them: its art (Assets/), its icons (GameplayPP/Icons/) and the DLL.
foreach (string file in new[] { "Assets", "GameplayPP" }.SelectMany(d => Directory.GetFiles(Path.Combine(buildOutput, d), "*", SearchOption.AllDirectories))
    .Append(Path.Combine(buildOutput, "GameplayPP.dll")))
{
    string target = Path.Combine(modFolder, Path.GetRelativePath(buildOutput, file));
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    File.Copy(file, target);
}
HashSet<string> laidOut = Directory.GetFiles(modFolder, "*", SearchOption.AllDirectories).ToHashSet();
// The mod keeps its per-save settings under ApplicationData, which is $XDG_CONFIG_HOME on Linux (once the folder exists).
Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);

var game = new StandInGame(modFolder);
HashSet<string> before = game.ProtosDb.All().Select(p => p.Id.Value).Concat(CargoHelicopterMod.Tiers.Select(t => t.Id))
    .Append(CargoHelicopterMod.OpenHeliportId.Value).ToHashSet();
game.Load(new CargoHelicopterMod(new ModManifest("CargoHelicopter", heliFolder)),
    new GameplayPPMod(new ModManifest("GameplayPP", modFolder)));
// The player builds a Truck HQ and three heavy haulers beside it; idle trucks are recalled to the HQ.
var hq = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(ParkingHouseData.ParkingHQId), new Tile2i(40, 40));
for (int i = 0; i < 3; i++)
    game.Build<Truck>(game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID("TruckHeavyHauler")), new Tile2i(60 + 3 * i, 40));
for (int second = 0; second < 60; second++)
{
    game.Step(10);
    game.Frame(1);
}
game.Save();
// The player opens the build menu: the Bradelin++ category shows the icon from the mod folder.
var category = game.OpenBuildMenu().Items.Single(i => i.Proto.Id == BuildingCategoryHelper.BradelinCategoryId);
string categoryIcon = ((Mafi.Core.Entities.Static.Layout.ToolbarCategoryProto)category.Proto).IconPath;
game.Terminate();

foreach (ParkingHQManager.ParkingHudRow row in ParkingHQManager.s_hudSnapshot)
    Console.WriteLine($"{row.Title} #{row.Id}: {row.Parked}/{row.EffMax} trucks parked after 60 s");
List<Proto> registered = game.ProtosDb.All().Where(p => !before.Contains(p.Id.Value)).ToList();
Console.WriteLine($"Prototypes registered by Gameplay++ ({registered.Count}):");
foreach (Proto proto in registered) Console.WriteLine($"  {proto.GetType().Name,-24} {proto.Id.Value}");
Console.WriteLine($"Build menu category {category.Proto.Id}: icon {categoryIcon} "
    + (category.Icon != null ? $"found ({category.Icon.texture.width}x{category.Icon.texture.height})" : "not found"));
Console.WriteLine($"Side files written (under {root}):");
foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(f => !laidOut.Contains(f)).OrderBy(f => f))
    Console.WriteLine($"  {Path.GetRelativePath(root, file)} ({new FileInfo(file).Length} bytes)");
Console.WriteLine("Session ended: the mod's Harmony patches are "
    + (HarmonyLib.Harmony.HasAnyPatches("com.gameplay-plus-plus.mod") ? "still applied." : "removed."));
