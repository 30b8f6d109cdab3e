using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GameplayPP
{
    // Registers and polls the mod's keybinds through the KeybindFramework API when it
    // is loaded, so rebinds made there are read per use through GetCombo.
    // Best-effort throughout: with the framework absent, behaviour and defaults are unchanged.
    internal static class KeybindReader
    {
        private const string MOD_ID = "gameplay-plus-plus";
        private const string DISPLAY = "Gameplay++";
        /// <summary>
        /// Each descriptor is sent to the framework as a single string, with its fields joined by
        /// this separator.
        /// </summary>
        private const string SEP = "~|~";

        private static MethodInfo s_getCombo;
        private static MethodInfo s_getComboSecondary;
        private static bool s_initialized;

        /// <summary>
        /// Row columns in order: id, display name, kind, default key, action text, description.
        /// Only the name and the description are translated.
        /// </summary>
        private static readonly string[][] Descriptors = new string[][]
        {
            new string[] { "Gameplay_HudDragModifier", "Move the Parking HQ panel",
                "Modifier", "LeftControl", "Left-drag", "Hold this modifier and drag the Parking HQ panel to reposition it." },
        };

        /// <summary>Registers the descriptors with the framework. Safe to call repeatedly;
        /// only the first call does anything.</summary>
        public static void Refresh()
        {
            if (s_initialized)
                return;
            // This is set before the try, so a missing framework or a thrown lookup is never
            // retried on later calls.
            s_initialized = true;
            try
            {
                Type api = null;
                // The framework is found by type name among the loaded assemblies, so this mod
                // works whether or not that assembly is present.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    api = asm.GetType("KeybindFramework.KeybindFrameworkApi");
                    if (api != null)
                        break;
                }
                if (api == null)
                    return;
                // The combo getters are resolved before the RegisterRaw check, so rebinds can
                // still be read even if registration is unavailable.
                s_getCombo = api.GetMethod("GetCombo", new Type[] { typeof(string), typeof(string) });
                s_getComboSecondary = api.GetMethod("GetComboSecondary", new Type[] { typeof(string), typeof(string) });
                MethodInfo register = api.GetMethod(
                    "RegisterRaw", new Type[] { typeof(string), typeof(string), typeof(string[]) });
                if (register == null)
                    return;
                List<string> packed = new List<string>();
                foreach (var d in Descriptors)
                {
                    // Two empty fields are inserted after the fifth column. The packed form is
                    // id~|~name~|~Modifier~|~LeftControl~|~Left-drag~|~~|~~|~description.
                    packed.Add(string.Join(SEP, new string[]
                    {
                        d[0], ModTranslation.Get(d[1]), d[2], d[3], d[4], "", "", ModTranslation.Get(d[5])
                    }));
                }
                register.Invoke(null, new object[] { MOD_ID, DISPLAY, packed.ToArray() });
            }
            catch { }
        }

        private static string ComboFor(string id, string def)
        {
            try
            {
                if (s_getCombo != null)
                {
                    // A null or empty answer, or an exception from the call, falls through to the
                    // default combo.
                    string combo = s_getCombo.Invoke(null, new object[] { MOD_ID, id }) as string;
                    if (!string.IsNullOrEmpty(combo))
                        return combo;
                }
            }
            catch { }
            return def;
        }

        private static bool IsMod(KeyCode k)
        {
            // This covers the contiguous KeyCode block from RightShift through AltGr.
            return k >= KeyCode.RightShift && k <= KeyCode.AltGr;
        }

        private static bool AltGrDown()
        {
            try { return UnityEngine.Input.GetKey(KeyCode.AltGr); }
            catch { return false; }
        }

        // Right Alt, or AltGr when it is not reported together with Left Alt.
        private static bool RightAltDown()
        {
            if (Input.GetKey(KeyCode.RightAlt))
                return true;
            return AltGrDown() && !Input.GetKey(KeyCode.LeftAlt);
        }

        // Left Ctrl held together with Right Alt (AltGr) matches either way;
        // otherwise its state must equal what the bind requires.
        private static bool LeftCtrlMatches(bool required)
        {
            bool held = Input.GetKey(KeyCode.LeftControl);
            if (held && RightAltDown())
                return true;
            return required == held;
        }

        private static bool HeldKey(KeyCode k)
        {
            if (k == KeyCode.AltGr || k == KeyCode.RightAlt)
                return RightAltDown();
            return Input.GetKey(k);
        }

        // Exact modifier profile: each modifier required by the bind must be held,
        // and every other tracked modifier must NOT be held.
        private static bool ModifiersExact(List<KeyCode> mods)
        {
            // AltGr and RightAlt both set ralt, so a bind naming either one is satisfied by the
            // same physical key.
            bool lc = false, rc = false, ls = false, rs = false, la = false;
            bool ralt = false;
            for (int i = 0; i < mods.Count; i++)
            {
                switch (mods[i])
                {
                    case KeyCode.AltGr: ralt = true; break;
                    case KeyCode.LeftControl: lc = true; break;
                    case KeyCode.RightControl: rc = true; break;
                    case KeyCode.LeftShift: ls = true; break;
                    case KeyCode.RightShift: rs = true; break;
                    case KeyCode.LeftAlt: la = true; break;
                    case KeyCode.RightAlt: ralt = true; break;
                    default:
                        // Other modifier keys in the combo must be held too
                        if (!HeldKey(mods[i]))
                            return false;
                        break;
                }
            }
            // For example, a bind "LeftControl+S" fails while LeftShift is also down, because ls
            // is false but the key reads as held.
            return LeftCtrlMatches(lc)
                && rc == UnityEngine.Input.GetKey(KeyCode.RightControl)
                && ls == UnityEngine.Input.GetKey(KeyCode.LeftShift)
                && rs == UnityEngine.Input.GetKey(KeyCode.RightShift)
                && la == UnityEngine.Input.GetKey(KeyCode.LeftAlt)
                && ralt == (RightAltDown());
        }

        private static string SecondaryFor(string id)
        {
            try
            {
                if (s_getComboSecondary != null)
                {
                    string combo = s_getComboSecondary.Invoke(null, new object[] { MOD_ID, id }) as string;
                    if (!string.IsNullOrEmpty(combo))
                        return combo;
                }
            }
            catch { }
            // This returns "None" instead of null, so callers can Trim and compare without a null
            // check.
            return "None";
        }

        // Frame-edge press of an exact combo.
        private static bool ComboDown(string combo)
        {
            if (string.IsNullOrWhiteSpace(combo) || combo.Trim() == "None")
                return false;
            // If only modifiers or unparseable names appear, main stays None and nothing fires.
            // When several non-modifiers are listed, the last one wins.
            KeyCode main = KeyCode.None;
            List<KeyCode> mods = new List<KeyCode>();
            foreach (var raw in combo.Split('+'))
            {
                string name = raw.Trim();
                if (name.Length == 0 || name == "None")
                    continue;
                KeyCode k;
                // Names that do not parse as a KeyCode are skipped, and the rest of the combo is
                // still evaluated.
                if (!Enum.TryParse(name, out k))
                    continue;
                if (IsMod(k))
                    mods.Add(k);
                else
                    main = k;
            }
            if (main == KeyCode.None)
                return false;
            if (!ModifiersExact(mods))
                return false;
            // GetKeyDown is true only on the frame the key goes down, so holding the key does not
            // repeat the press.
            return UnityEngine.Input.GetKeyDown(main);
        }

        // Every key named in the combo is held; an empty or "None" combo counts as held.
        private static bool ComboHeld(string combo)
        {
            if (string.IsNullOrWhiteSpace(combo))
                return true;
            combo = combo.Trim();
            if (combo == "None")
                return true;
            foreach (var raw in combo.Split('+'))
            {
                string name = raw.Trim();
                if (name.Length == 0)
                    continue;
                KeyCode k;
                if (!Enum.TryParse(name, out k))
                    continue;
                if (!HeldKey(k))
                    return false;
            }
            return true;
        }

        public static bool IsComboDown(string id, KeyCode defaultKey)
        {
            int captureFrame;
            // While a capture frame is stored in this AppDomain slot, that frame and the next one
            // report no press. This keeps a key being bound from also triggering its action.
            object captureData = AppDomain.CurrentDomain.GetData("BradelinPP_KeybindCapturingFrame");
            if (captureData is int)
            {
                captureFrame = (int)captureData;
                if (UnityEngine.Time.frameCount - captureFrame <= 1)
                    return false;
            }
            if (!s_initialized)
                Refresh();
            // defaultKey.ToString() gives the enum name, which ComboDown parses back into the same
            // key.
            if (ComboDown(ComboFor(id, defaultKey.ToString())))
                return true;
            return ComboDown(SecondaryFor(id));
        }

        // Held-version of a (possibly bound) keybind, defaulting to a modifier+key combo string.
        public static bool HeldCombo(string id, string defaultCombo)
        {
            int captureFrame;
            object captureData = AppDomain.CurrentDomain.GetData("BradelinPP_KeybindCapturingFrame");
            if (captureData is int)
            {
                captureFrame = (int)captureData;
                if (UnityEngine.Time.frameCount - captureFrame <= 1)
                    return false;
            }
            if (!s_initialized)
                Refresh();
            if (ComboHeld(ComboFor(id, defaultCombo)))
                return true;
            string secondary = SecondaryFor(id);
            // "None" is excluded explicitly here because ComboHeld counts "None" as held, which
            // would make every secondary match.
            return secondary.Trim() != "None" && ComboHeld(secondary);
        }
    }
}
