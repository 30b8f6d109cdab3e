using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Mods;
using Mafi.Unity.Camera;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The Truck HQ HUD as the player uses it: its place, kept between games, and its rows.</summary>
    [Collection("ParkingHQManager")]
    public class UiTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own settings folder,
        /// and the games within that test share it.
        /// </summary>
        private readonly string m_settings = Directory.CreateTempSubdirectory("gpp-ui-").FullName;

        private StandInGame LoadedGame()
        {
            // The variable is process-wide, so it is set again before every game is made. The mod
            // folder, unlike the settings, is new for each game.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_settings);
            var game = new StandInGame(Directory.CreateTempSubdirectory("gpp-ui-mod-").FullName);
            game.LoadMods();
            return game;
        }

        /// <summary>
        /// Both HUD tests place HQs on row 40, so x alone keeps them apart, for example at 40 and
        /// 80.
        /// </summary>
        internal static Storage Hq(StandInGame game, int x) =>
            game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(ParkingHouseData.ParkingHQId), new Tile2i(x, 40));

        /// <summary>The HUD once the HQs' rows have reached it (the rows are taken once a second).</summary>
        internal static VisualElement Hud(StandInGame game)
        {
            // Stepping the simulation lets the HQ rows be collected, and the frame draws them.
            // Single throws if the overlay is missing or appears twice.
            game.Step(10);
            game.Frame(1);
            return Tree(game.UiRoot.Panel.visualTree).Single(e => e.name == "parkingHqOverlay");
        }

        /// <summary>
        /// Yields the element first and then its descendants, depth first.
        /// </summary>
        private static IEnumerable<VisualElement> Tree(VisualElement e) => new[] { e }.Concat(e.Children().SelectMany(Tree));

        /// <summary>
        /// The press is always at (20, 150), so the move is the target minus that point. A target
        /// of (320, 350) means a move of (300, 200).
        /// </summary>
        internal static void Drag(VisualElement e, float toX, float toY)
        {
            e.SendEvent(new PointerDownEvent { pointerId = 1, position = new Vector3(20, 150) });
            e.SendEvent(new PointerMoveEvent { pointerId = 1, position = new Vector3(toX, toY) });
            e.SendEvent(new PointerUpEvent { pointerId = 1, position = new Vector3(toX, toY) });
        }

        [Fact]
        public void The_hud_moves_only_on_a_ctrl_drag_stays_on_the_screen_and_is_in_the_same_place_in_the_next_game()
        {
            StandInGame game = LoadedGame();
            Hq(game, 40);
            VisualElement hud = Hud(game);
            (float, float) start = (hud.style.left.value, hud.style.top.value);
            // With Ctrl up, the 300 by 200 drag must leave the position unchanged.
            Drag(hud, 320, 350);
            Assert.Equal(start, (hud.style.left.value, hud.style.top.value));

            // Input is static, so the finally block releases Ctrl even when the drag throws.
            // Otherwise Ctrl would stay held in later tests.
            Input.SetKey(KeyCode.LeftControl, true);
            try { Drag(hud, 5000, 350); }
            finally { Input.SetKey(KeyCode.LeftControl, false); }
            // A move of 4980 would push the HUD off the right edge. The expected left is where it
            // is clamped: the panel width minus the HUD width plus 10. The top moves the full 200.
            float right = game.UiRoot.Panel.visualTree.worldBound.width - hud.worldBound.width + 10f;
            Assert.Equal((right, start.Item2 + 200f), (hud.style.left.value, hud.style.top.value));
            game.Terminate();

            // The second game finds the position saved by the first in the shared settings folder.
            game = LoadedGame();
            Hq(game, 40);
            hud = Hud(game);
            Assert.Equal((right, start.Item2 + 200f), (hud.style.left.value, hud.style.top.value));
            game.Terminate();
        }

        [Fact]
        public void A_new_game_shows_no_hud_rows_of_the_last_game_before_its_first_tick()
        {
            StandInGame game = LoadedGame();
            Hq(game, 40);
            Assert.Single(Hud(game)[1].Children());
            game.Terminate();

            game = LoadedGame();
            // The overlay is searched for directly, without Hud, because Hud would step the
            // simulation and so pass the first tick.
            game.Frame(1);
            Assert.Empty(Tree(game.UiRoot.Panel.visualTree).Single(e => e.name == "parkingHqOverlay")[1].Children());
            game.Terminate();
        }

        [Fact]
        public void A_click_on_an_hq_row_of_the_hud_pans_the_camera_to_that_hq_but_not_to_one_demolished_since()
        {
            StandInGame game = LoadedGame();
            try
            {
                // The two HQs get rows 0 and 1 in the order they were built.
                Storage kept = Hq(game, 40), demolished = Hq(game, 80);
                VisualElement hud = Hud(game);
                UnityEngine.UIElements.Label[] rows = hud[1].Children().Cast<UnityEngine.UIElements.Label>().ToArray();
                Assert.Equal(2, rows.Length);
                Assert.All(rows, r => Assert.EndsWith("   0/50", r.text));
                CameraController camera = game.Resolver.Resolve<CameraController>();

                rows[0].SendEvent(new ClickEvent());
                Tile2f keptCenter = camera.Target;
                Assert.Equal(kept.CenterTile.Xy, keptCenter.ToTile2i());
                // There is no step between the removal and the click, so the old row is still in
                // the HUD and its handler runs for an HQ that is gone.
                game.Remove(demolished);
                rows[1].SendEvent(new ClickEvent());
                Assert.Equal(keptCenter, camera.Target);
            }
            finally { game.Terminate(); }
        }
    }
}
