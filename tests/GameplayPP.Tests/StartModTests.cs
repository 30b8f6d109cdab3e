/*
 * Runs Gameplay++ through a StandInGame from construction to termination. The first test builds
 * the mod directly and checks that its constructor writes config.json into the mod folder and
 * copies the service settings into both garage data classes. The second loads the mods through the
 * game, steps the simulation, saves and terminates. Each game gets its own temporary root, and the
 * config folder is published through XDG_CONFIG_HOME before the game is created, so that the saved
 * slot files are written under it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using StandIn;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>Gameplay++ run by the stand-in game from its start to its end.</summary>
    public class StartModTests
    {
        private static StandInGame NewGame(out string settings)
        {
            // A fresh temporary directory per call keeps one test's config.json and slot files
            // apart from another's.
            string root = Directory.CreateTempSubdirectory("gpp-mod-").FullName;
            // ApplicationData is $XDG_CONFIG_HOME once that folder exists (else it is "").
            settings = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
            // The variable is process-wide, so the folder set by the latest call is the one in
            // force.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
            return new StandInGame(Directory.CreateDirectory(Path.Combine(root, "GameplayPP")).FullName);
        }

        [Fact]
        public void The_start_writes_config_json_and_hands_its_values_to_both_garages()
        {
            // Every field starts at -1, so the tuple checks below only pass if the mod's
            // constructor itself wrote 30, 60 and 22.
            ParkingHouseData.ServiceReductionMaxPct = ParkingHouseData.ServicePowerPerPctKw = ParkingHouseData.ServiceWorkersPerStep = -1;
            ExcavatorParkingData.ServiceReductionMaxPct = ExcavatorParkingData.ServicePowerPerPctKw = ExcavatorParkingData.ServiceWorkersPerStep = -1;
            StandInGame game = NewGame(out _);

            var mod = new GameplayPPMod(new ModManifest("GameplayPP", game.ModFolder));

            // The fallback -1 makes this fail when the key is missing, instead of reading a
            // default that happens to equal 20.
            Assert.Equal(20, mod.JsonConfig.GetInt("parking_recall_idle_seconds", -1));
            Assert.True(File.Exists(Path.Combine(game.ModFolder, "config.json")));
            Assert.Equal((30, 60, 22), (ParkingHouseData.ServiceReductionMaxPct, ParkingHouseData.ServicePowerPerPctKw, ParkingHouseData.ServiceWorkersPerStep));
            Assert.Equal((30, 60, 22), (ExcavatorParkingData.ServiceReductionMaxPct, ExcavatorParkingData.ServicePowerPerPctKw, ExcavatorParkingData.ServiceWorkersPerStep));
        }

        [Fact]
        public void A_loaded_mod_ticks_with_the_steps_saves_its_files_and_unpatches_at_the_end()
        {
            StandInGame game = NewGame(out string settings);
            game.LoadMods();
            Assert.True(Harmony.HasAnyPatches("com.gameplay-plus-plus.mod"));

            // The Truck HQ's row reaches the HUD on the first once-a-second tick of the sim-loop handler.
            Storage hq = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(ParkingHouseData.ParkingHQId), new Tile2i(20, 20));
            // Nine steps leave the row out and one more brings it in, so the first tick falls on
            // step ten.
            game.Step(9);
            Assert.DoesNotContain(ParkingHQManager.s_hudSnapshot, r => r.Id == hq.Id.Value);
            game.Step(1);
            Assert.Contains(ParkingHQManager.s_hudSnapshot, r => r.Id == hq.Id.Value);

            // Rescans on every call, searching subfolders and keeping file names only, so each
            // assertion sees what is on disk at that moment.
            string[] Written() => Directory.GetFiles(settings, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray();
            Assert.DoesNotContain("parking_slots.txt", Written());
            game.Save();
            Assert.Contains("parking_slots.txt", Written());
            Assert.Contains("excavator_parking_slots.txt", Written());

            game.Terminate();
            // The same Harmony id that was checked after loading: terminating must remove every
            // patch registered under it.
            Assert.False(Harmony.HasAnyPatches("com.gameplay-plus-plus.mod"));
        }
    }
}
