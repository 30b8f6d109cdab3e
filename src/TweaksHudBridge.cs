using System;
using System.Reflection;
using UnityEngine.UIElements;

namespace GameplayPP
{
    /// <summary>
    /// Hands the mod's HUD elements to the optional Tweaks++ mod, which can hide and place them
    /// from its own HUD settings. Tweaks++ is found by assembly name, as BridgeVehicleScaler finds
    /// it, so this mod works without it: then nothing is registered and no element reads as hidden.
    /// </summary>
    internal static class TweaksHudBridge
    {
        private static bool s_lookedUp;
        private static MethodInfo s_register;
        private static MethodInfo s_isHidden;

        /// <summary>
        /// Registers the element under the key. Tweaks++ calls disableOwnDrag when it takes over the
        /// element's placement. False when Tweaks++ is absent or refused it.
        /// </summary>
        public static bool TryRegister(string key, string title, VisualElement root, Action disableOwnDrag)
        {
            LookUp();
            if (s_register == null || string.IsNullOrEmpty(key) || root == null)
                return false;
            try
            {
                object result = s_register.Invoke(null, new object[] { key, title, root, disableOwnDrag });
                // A void registration counts as accepted.
                return !(result is bool ok) || ok;
            }
            catch (Exception) { return false; }
        }

        /// <summary>True only when Tweaks++ reports the element under this key as hidden.</summary>
        public static bool IsElementHidden(string key)
        {
            LookUp();
            if (s_isHidden == null || string.IsNullOrEmpty(key))
                return false;
            try
            {
                return s_isHidden.Invoke(null, new object[] { key }) is bool hidden && hidden;
            }
            catch (Exception) { return false; }
        }

        private static void LookUp()
        {
            // Looked up once per process: an assembly loaded later is never found.
            if (s_lookedUp)
                return;
            s_lookedUp = true;
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name != "Tweaks++")
                        continue;
                    Type managerType = asm.GetType("TweaksPP.TweaksPPManager");
                    if (managerType == null)
                        break;
                    s_register = managerType.GetMethod("RegisterHudElement", BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(string), typeof(string), typeof(VisualElement), typeof(Action) }, null);
                    s_isHidden = managerType.GetMethod("IsHudElementHidden", BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(string) }, null);
                    break;
                }
            }
            catch (Exception) { }
        }
    }
}
