/*
 * Finds the game's types, methods, properties and fields by name through reflection and returns
 * null on any miss. Each miss writes one warning tagged with the caller's feature name.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Looks up the game's types and members by name. On a miss, logs one warning naming the
    /// feature that needed it and returns null; it never throws.
    /// </summary>
    public static class GameplayReflection
    {
        /// <summary>
        /// With throwOnError set to false, Type.GetType returns null for an unknown type. The catch
        /// turns any exception that still escapes into the same null-and-warn path.
        /// </summary>
        public static Type GetTypeOrWarn(string typeAndAssembly, string feature)
        {
            Type t = null;
            try { t = Type.GetType(typeAndAssembly, false); } catch (Exception) { }
            if (t == null) Warn(feature, "type " + typeAndAssembly);
            return t;
        }

        /// <summary>
        /// A null type gives null through the ?. operator and is treated as a miss. Its warning
        /// then reads "method ." followed by the name, because the missing FullName joins in as an
        /// empty string.
        /// </summary>
        public static MethodInfo GetMethodOrWarn(Type type, string name, BindingFlags flags, string feature)
        {
            MethodInfo m = null;
            try { m = type?.GetMethod(name, flags); }
            // Several overloads: take the first one declared.
            catch (AmbiguousMatchException) { m = Array.Find(type.GetMethods(flags), x => x.Name == name); }
            catch (Exception) { }
            if (m == null) Warn(feature, "method " + type?.FullName + "." + name);
            return m;
        }

        public static PropertyInfo GetPropertyOrWarn(Type type, string name, BindingFlags flags, string feature)
        {
            PropertyInfo p = null;
            try { p = type?.GetProperty(name, flags); } catch (Exception) { }
            if (p == null) Warn(feature, "property " + type?.FullName + "." + name);
            return p;
        }

        public static FieldInfo GetFieldOrWarn(Type type, string name, BindingFlags flags, string feature)
        {
            FieldInfo f = null;
            try { f = type?.GetField(name, flags); } catch (Exception) { }
            if (f == null) Warn(feature, "field " + type?.FullName + "." + name);
            return f;
        }

        /// <summary>
        /// The message has the form "[GP++] &lt;feature&gt;: method X.Y not found; the feature is
        /// off." The try/catch keeps a failure in logging from reaching the lookup methods, so they
        /// never throw.
        /// </summary>
        private static void Warn(string feature, string what)
        {
            try { Debug.LogWarning("[GP++] " + feature + ": " + what + " not found; the feature is off."); } catch (Exception) { }
        }
    }
}
