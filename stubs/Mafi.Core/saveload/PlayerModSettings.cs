// Stand-in for the host game's store of the player's own mod settings, kept apart from each mod's config.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Mafi.Core.Mods
{
    /// <summary>The player's values of each mod's settings, one JSON object per mod id under the game's folder in ApplicationData.</summary>
    public static partial class PlayerModSettings
    {
        private static string PathOf(string modId) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StandInGame", "ModSettings", modId + ".json");

        public static Dictionary<string, object> Read(string modId)
        {
            string path = PathOf(modId);
            if (!File.Exists(path)) return new Dictionary<string, object>();
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => ModJsonConfig.ValueOf(p.Value));
        }

        public static void Set(string modId, string key, object value)
        {
            Dictionary<string, object> values = Read(modId);
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(modId)));
            File.WriteAllText(PathOf(modId), JsonSerializer.Serialize(values));
        }
    }
}
