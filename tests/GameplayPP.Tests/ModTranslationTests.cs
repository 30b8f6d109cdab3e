/*
 * Tests two helpers of Gameplay++. ModTranslation takes texts from Translations/<language>.json,
 * picked by the current UI culture, and falls back to the English key. GameplayReflection's
 * lookups give null on a miss and log one warning naming the feature.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using GameplayPP;
using Xunit;

// The mod and the stand-in keep static state (patches, managers, the log): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameplayPP.Tests
{
    public class ModTranslationTests
    {
        [Fact]
        public void Texts_come_from_the_current_language_file_and_fall_back_to_english()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "Translations"));
            File.WriteAllText(Path.Combine(folder, "Translations", "de.json"),
                "{ \"Storage\": \"Lager\", \"Mechanics: {0}\": \"Mechaniker: {0}\", \"Bad: {0}\": \"Kaputt: {1}\" }");
            CultureInfo before = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                ModTranslation.Initialize(folder);

                Assert.Equal("Lager", ModTranslation.Get("Storage"));
                // A key missing from the file comes back as itself.
                Assert.Equal("Power", ModTranslation.Get("Power"));
                Assert.Equal("Mechaniker: 3", ModTranslation.GetFmt("Mechanics: {0}", 3));
                // A translated format that does not fit its arguments falls back to the English one.
                Assert.Equal("Bad: 1", ModTranslation.GetFmt("Bad: {0}", new object[] { 1 }));

                // No French file exists, so every text stays English.
                CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
                ModTranslation.Initialize(folder);
                Assert.Equal("Storage", ModTranslation.Get("Storage"));
            }
            finally
            {
                // The culture is put back and the translations reloaded, so later tests see the
                // texts of the original culture.
                CultureInfo.CurrentUICulture = before;
                ModTranslation.Initialize(folder);
            }
        }

        [Fact]
        public void Reflection_lookups_return_null_and_warn_on_a_miss()
        {
            int before = UnityEngine.Debug.Messages.Count;

            // A hit logs nothing, while each of the three misses, a null type among them, logs one
            // warning.
            Assert.NotNull(GameplayReflection.GetTypeOrWarn("Mafi.Core.Mods.ModJsonConfig, Mafi.Core", "test"));
            Assert.Null(GameplayReflection.GetTypeOrWarn("Mafi.Core.Mods.NoSuchType, Mafi.Core", "feature X"));
            Assert.Null(GameplayReflection.GetFieldOrWarn(typeof(string), "m_none", BindingFlags.Instance | BindingFlags.NonPublic, "feature Y"));
            Assert.Null(GameplayReflection.GetMethodOrWarn(null, "Anything", BindingFlags.Public, "feature Z"));

            Assert.Equal(3, UnityEngine.Debug.Messages.Count - before);
            // The first new message is the one for the missing type and names its feature.
            Assert.Contains("feature X", UnityEngine.Debug.Messages[before]);
        }
    }
}
