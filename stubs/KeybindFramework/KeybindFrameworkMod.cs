// Stand-in for the optional KeybindFramework mod: only what Gameplay++ looks up (mods register their key bindings, read them back, and the player rebinds them).
using System.Collections.Generic;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;

namespace KeybindFramework
{
    /// <summary>The mod as the game loads it; its work is the static <see cref="KeybindFrameworkApi"/>.</summary>
    public sealed class KeybindFrameworkMod : IMod
    {
        public KeybindFrameworkMod(ModManifest manifest) { Manifest = manifest; }

        public string Name => "KeybindFramework";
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

    /// <summary>The bindings each mod registered, by mod id and binding id, with the combos the player has bound.</summary>
    public static class KeybindFrameworkApi
    {
        /// <summary>Separates the fields of a registered descriptor: id, name, kind, default combo, and more the stand-in does not read.</summary>
        private const string SEP = "~|~";

        private static readonly Dictionary<(string ModId, string Id), (string Primary, string Secondary)> s_bindings =
            new Dictionary<(string, string), (string, string)>();

        /// <summary>Registers the mod's bindings, each bound to its default combo until the player rebinds it; a binding registered before keeps the player's combo.</summary>
        public static void RegisterRaw(string modId, string displayName, string[] descriptors)
        {
            foreach (string descriptor in descriptors)
            {
                string[] fields = descriptor.Split(SEP);
                s_bindings.TryAdd((modId, fields[0]), (fields[3], ""));
            }
        }

        /// <summary>The combo bound to the binding; null when it is not registered.</summary>
        public static string GetCombo(string modId, string id) => s_bindings.TryGetValue((modId, id), out var combos) ? combos.Primary : null;

        /// <summary>The second combo bound to the binding; null when it is not registered or has none.</summary>
        public static string GetComboSecondary(string modId, string id) =>
            s_bindings.TryGetValue((modId, id), out var combos) && combos.Secondary != "" ? combos.Secondary : null;

        /// <summary>The player binds a registered binding to another combo (keys joined by '+').</summary>
        public static void Rebind(string modId, string id, string combo) =>
            s_bindings[(modId, id)] = (combo, s_bindings[(modId, id)].Secondary);
    }
}
