using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace GameplayPP
{
    /// <summary>
    /// The mod's own text translations. The full English text is the key. A translation lives in
    /// Translations/&lt;language&gt;.json under the mod folder (for example "de.json"), one JSON
    /// object mapping English text to the translated text. The language is the current UI culture's.
    /// </summary>
    public static class ModTranslation
    {
        private static Dictionary<string, string> s_texts = new Dictionary<string, string>();

        /// <summary>
        /// Reads the translation of the current language; a missing or unreadable file leaves every
        /// text in English.
        /// </summary>
        public static void Initialize(string modFolder)
        {
            s_texts = new Dictionary<string, string>();
            try
            {
                CultureInfo culture = CultureInfo.CurrentUICulture;
                string dir = Path.Combine(modFolder, "Translations");
                string path = Path.Combine(dir, culture.Name + ".json");
                if (!File.Exists(path)) path = Path.Combine(dir, culture.TwoLetterISOLanguageName + ".json");
                if (!File.Exists(path)) return;
                s_texts = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                    ?? new Dictionary<string, string>();
            }
            catch (Exception) { }
        }

        public static string Get(string english)
        {
            if (english == null) return string.Empty;
            return s_texts.TryGetValue(english, out string text) && !string.IsNullOrEmpty(text) ? text : english;
        }

        /// <summary>
        /// Translates the format first, then fills it in. A translated format that does not fit
        /// the arguments falls back to the English one.
        /// </summary>
        public static string GetFmt(string fmt, params object[] args)
        {
            try { return string.Format(Get(fmt), args); }
            catch (FormatException) { return string.Format(fmt ?? string.Empty, args); }
        }
    }
}
