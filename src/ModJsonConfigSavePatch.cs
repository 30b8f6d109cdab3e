/*
 * Installs a Harmony prefix on the game's mod config type, found by name, so that its
 * SerializeData runs on filled-in fields. Apply must run first: it caches the field and type
 * handles that the prefix reads. Each lookup that fails leaves its handle null, and the prefix
 * then skips that repair. The prefix runs before the original method on every call.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace GameplayPP
{
    /// <summary>
    /// Guards Mafi.Core.Mods.ModJsonConfig.SerializeData against null inner
    /// fields at save time.
    ///
    /// One prefix patch runs before vanilla:
    ///   SerializeData_Prefix — puts a fresh instance of the field's type into
    ///   m_parameters when it is null, and sets the ModId backing field to an
    ///   empty string when it holds no string.
    /// </summary>
    public static class ModJsonConfigSavePatch
    {
        private const string FEATURE = "Gameplay++ ModJsonConfig orphan-save guard";

        private static FieldInfo s_paramsField;
        private static FieldInfo s_modIdField;
        private static Type s_paramsDictType;

        public static void Apply(Harmony harmony)
        {
            try
            {
                Type t = GameplayReflection.GetTypeOrWarn(
                    "Mafi.Core.Mods.ModJsonConfig, Mafi.Core",
                    FEATURE);
                if (t == null) return;

                s_paramsField = GameplayReflection.GetFieldOrWarn(
                    t, "m_parameters",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    FEATURE);
                s_modIdField = GameplayReflection.GetFieldOrWarn(
                    t, "<ModId>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    FEATURE);
                if (s_paramsField != null)
                {
                    // The declared field type is the type that gets built later, so it needs a
                    // public parameterless constructor; otherwise Activator throws and the
                    // prefix's catch swallows the error.
                    s_paramsDictType = s_paramsField.FieldType;
                }

                var serializeData = GameplayReflection.GetMethodOrWarn(
                    t, "SerializeData",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    FEATURE);
                // The patch is still installed when only the field lookups failed; the prefix then
                // does nothing for the missing fields.
                if (serializeData == null) return;

                // The prefix is looked up as a public static method, and Harmony fills __instance
                // by that parameter name.
                harmony.Patch(
                    serializeData,
                    prefix: new HarmonyMethod(
                        typeof(ModJsonConfigSavePatch)
                            .GetMethod(nameof(SerializeData_Prefix),
                                       BindingFlags.Static | BindingFlags.Public)));
            }
            catch (Exception ex)
            {
                // Any reflection or patching exception leaves SerializeData unpatched; it is only
                // logged here.
                Mafi.Log.Warning("[GP++] " + FEATURE + " not installed: " + ex.Message);
            }
        }

        public static void SerializeData_Prefix(object __instance)
        {
            try
            {
                // s_paramsDictType is set only when s_paramsField was found, so both checks hold
                // together.
                if (s_paramsField != null
                    && s_paramsField.GetValue(__instance) == null
                    && s_paramsDictType != null)
                {
                    object fresh = Activator.CreateInstance(s_paramsDictType);
                    s_paramsField.SetValue(__instance, fresh);
                }
                // Also guarantee ModId is a string.
                if (s_modIdField != null
                    && !(s_modIdField.GetValue(__instance) is string))
                {
                    // Null fails the is-string test, so a null ModId is also replaced.
                    s_modIdField.SetValue(__instance, string.Empty);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
