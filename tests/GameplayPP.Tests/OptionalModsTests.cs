/*
 * Loads KeybindFramework and Tweaks++ ahead of the other mods and checks that the Truck HQ HUD
 * follows both. Its drag modifier is the key bound in KeybindFramework. Once Tweaks++ places or
 * hides the HUD, the HUD's own drag no longer moves it. Each test restores the binding or the
 * hidden state in finally, since both are held by static APIs.
 */
using System;
using System.IO;
using KeybindFramework;
using Mafi.Core.Mods;
using StandIn;
using TweaksPP;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The two optional mods loaded before Gameplay++: the player rebinds its HUD drag modifier in KeybindFramework and hides or places its HUD from Tweaks++.</summary>
    [Collection("ParkingHQManager")]
    public class OptionalModsTests
    {
        /// <summary>
        /// The key under which Tweaks++ knows the Truck HQ HUD.
        /// </summary>
        private const string HUD_KEY = "parkingHqOverlay";

        /// <summary>A game with both optional mods, then the helicopter mod and Gameplay++, and a Truck HQ; returns the Truck HQ HUD.</summary>
        private static VisualElement HudOfNewGame(out StandInGame game)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("gpp-optional-").FullName);
            game = new StandInGame(Directory.CreateTempSubdirectory("gpp-optional-mod-").FullName);
            // The optional mods are passed to LoadMods so that they load before the helicopter mod
            // and Gameplay++.
            game.LoadMods(new KeybindFrameworkMod(new ModManifest("KeybindFramework", game.ModFolder)), new TweaksPPMod(new ModManifest("TweaksPP", game.ModFolder)));
            UiTests.Hq(game, 40);
            return UiTests.Hud(game);
        }

        private static (float, float) DragHolding(KeyCode key, VisualElement hud)
        {
            // The key is released in finally, so a failing drag leaves no key held down for later
            // tests.
            Input.SetKey(key, true);
            try { UiTests.Drag(hud, 320, 350); }
            finally { Input.SetKey(key, false); }
            // The HUD's position is read back from its style after the drag.
            return (hud.style.left.value, hud.style.top.value);
        }

        [Fact]
        public void The_hud_moves_by_a_drag_with_the_modifier_the_player_bound_in_the_keybind_framework()
        {
            VisualElement hud = HudOfNewGame(out StandInGame game);
            (float, float) start = (hud.style.left.value, hud.style.top.value);
            KeybindFrameworkApi.Rebind("gameplay-plus-plus", "Gameplay_HudDragModifier", "LeftAlt");
            try
            {
                // After rebinding to LeftAlt, LeftControl no longer drags the HUD, while LeftAlt
                // moves it by 300 and 200.
                Assert.Equal(start, DragHolding(KeyCode.LeftControl, hud));
                Assert.Equal((start.Item1 + 300f, start.Item2 + 200f), DragHolding(KeyCode.LeftAlt, hud));
            }
            finally
            {
                KeybindFrameworkApi.Rebind("gameplay-plus-plus", "Gameplay_HudDragModifier", "LeftControl");
                game.Terminate();
            }
        }

        [Fact]
        public void The_hud_placed_from_tweaks_no_longer_moves_by_its_own_drag_and_hidden_there_is_hidden()
        {
            VisualElement hud = HudOfNewGame(out StandInGame game);
            try
            {
                TweaksPPManager.MoveHudElement(HUD_KEY, 100f, 100f);
                // Once Tweaks++ has placed the HUD at 100, 100, a drag with the default modifier
                // leaves it there.
                Assert.Equal((100f, 100f), DragHolding(KeyCode.LeftControl, hud));
                TweaksPPManager.SetHudElementHidden(HUD_KEY, true);
                // One frame lets the hidden state reach the HUD's resolved style.
                game.Frame(1);
                Assert.Equal(DisplayStyle.None, hud.resolvedStyle.display);
            }
            finally
            {
                TweaksPPManager.SetHudElementHidden(HUD_KEY, false);
                game.Terminate();
            }
        }
    }
}
