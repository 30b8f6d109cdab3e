// Stand-in for the optional Tweaks++ mod: only what Gameplay++ looks up (other mods' HUD elements registered with it, which the player hides or places from it, and the settings it reads).
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using UnityEngine.UIElements;

namespace TweaksPP
{
    /// <summary>The mod as the game loads it; its work is the static <see cref="TweaksPPManager"/>.</summary>
    public sealed class TweaksPPMod : IMod
    {
        public TweaksPPMod(ModManifest manifest) { Manifest = manifest; }

        public string Name => "Tweaks++";
        public int Version => 1;
        public bool IsUiOnly => true;
        public Option<IConfig> ModConfig => Option<IConfig>.None;
        public ModManifest Manifest { get; }
        public ModJsonConfig JsonConfig => null;
        public void RegisterPrototypes(ProtoRegistrator registrator) { }
        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) { }
        public void EarlyInit(DependencyResolver resolver) { }
        public void Initialize(DependencyResolver resolver, bool gameWasLoaded) { }
        public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) { }
    }

    /// <summary>The HUD elements other mods registered, by key, and which of them the player hid; the settings the player sets in Tweaks++.</summary>
    public static class TweaksPPManager
    {
        /// <summary>A Truck HQ hands a stranded truck's cargo to the shipyard.</summary>
        public static bool ParkingHqOffloadToShipyardEnabled = true;
        /// <summary>Vehicles on a bridge: 0 keeps their size, 1 scales them at once, 2 gradually.</summary>
        public static int BridgeScaleMode = 1;
        /// <summary>Gameplay++'s lane handling on truss and cable-stayed bridges; Tweaks++'s toggles file holds them too, and its values win.</summary>
        public static bool BridgeTrussEnabled = true;
        public static bool BridgeCableEnabled = true;

        private static readonly Dictionary<string, (VisualElement Root, Action DisableOwnDrag)> s_hudElements =
            new Dictionary<string, (VisualElement, Action)>();
        private static readonly HashSet<string> s_hidden = new HashSet<string>();

        /// <summary>Keeps the element under the key (a later registration replaces it); true once kept.</summary>
        public static bool RegisterHudElement(string key, string title, VisualElement root, Action disableOwnDrag)
        {
            s_hudElements[key] = (root, disableOwnDrag);
            return true;
        }

        /// <summary>True while the player has the element under the key hidden; its owner asks and hides it.</summary>
        public static bool IsHudElementHidden(string key) => s_hidden.Contains(key);

        /// <summary>The player hides or shows the element under the key in Tweaks++'s HUD settings.</summary>
        public static void SetHudElementHidden(string key, bool hidden)
        {
            if (hidden) s_hidden.Add(key);
            else s_hidden.Remove(key);
        }

        /// <summary>The player places the element from Tweaks++, which takes its placement over: its owner's own drag is turned off.</summary>
        public static void MoveHudElement(string key, float left, float top)
        {
            (VisualElement root, Action disableOwnDrag) = s_hudElements[key];
            disableOwnDrag();
            root.style.left = left;
            root.style.top = top;
        }
    }
}
