/*
 * Wraps four static query methods of a helicopter API found by type name at runtime, each taking
 * one vehicle id. Resolve runs once; a missing type logs a warning, and a missing method leaves
 * its handle null. Each wrapper returns its fixed fallback when its handle is null or the call
 * throws, and every call shares one static argument array.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;

namespace GameplayPP;

/// <summary>
/// Reflection bridge into CargoHelicopter's HeliApi, resolved by its type name at runtime.
/// Every call fails open: IsManaged and IsEmergingOrPending report true, IsHelicopter reports false.
/// </summary>
internal static class HeliApiBridge
{
    private static bool s_resolved;
    private static MethodInfo s_isHelicopter;
    private static MethodInfo s_getLandingState;
    private static MethodInfo s_isManaged;
    private static MethodInfo s_isEmergingOrPending;
    /// <summary>
    /// A single-slot argument array reused by every Invoke in this class; slot 0 is overwritten
    /// with the vehicle id just before each call.
    /// </summary>
    private static readonly object[] s_args1 = new object[1];

    private static void Resolve()
    {
        if (s_resolved) return;
        // Marked before the lookup, so a missing API is looked up and reported only once.
        s_resolved = true;
        try
        {
            Type api = AccessTools.TypeByName("CargoHelicopter.Api.HeliApi");
            if (api == null)
            {
                Log.Warning("[GP++] HeliportHQ: HeliApi not found - refuel integration inactive");
                return;
            }
            s_isHelicopter = api.GetMethod("IsHelicopter", BindingFlags.Public | BindingFlags.Static);
            s_getLandingState = api.GetMethod("GetLandingState", BindingFlags.Public | BindingFlags.Static);
            s_isManaged = api.GetMethod("IsManaged", BindingFlags.Public | BindingFlags.Static);
            s_isEmergingOrPending = api.GetMethod("IsEmergingOrPending", BindingFlags.Public | BindingFlags.Static);
        }
        catch (Exception) { }
    }

    public static bool IsManaged(int vehicleId)
    {
        Resolve();
        if (s_isManaged == null) return true;
        try
        {
            s_args1[0] = vehicleId;
            // The cast throws if the method returns null or a non-bool value, and the catch then
            // reports true.
            return (bool)s_isManaged.Invoke(null, s_args1);
        }
        catch (Exception) { return true; }
    }

    public static bool IsEmergingOrPending(int vehicleId)
    {
        Resolve();
        if (s_isEmergingOrPending == null) return true;
        try
        {
            s_args1[0] = vehicleId;
            // Same fallback as IsManaged: a missing method or a failing call reads as true.
            return (bool)s_isEmergingOrPending.Invoke(null, s_args1);
        }
        catch (Exception) { return true; }
    }

    public static bool IsHelicopter(int vehicleId)
    {
        Resolve();
        // Unlike the other queries, a failure here reports false, so an unknown vehicle is not
        // treated as a helicopter.
        if (s_isHelicopter == null) return false;
        try
        {
            s_args1[0] = vehicleId;
            return (bool)s_isHelicopter.Invoke(null, s_args1);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Landing state reported by HeliApi, or -1 when unknown.</summary>
    public static int GetLandingState(int vehicleId)
    {
        Resolve();
        if (s_getLandingState == null) return -1;
        try
        {
            s_args1[0] = vehicleId;
            // A failing call or cast also yields -1, the same as a missing method.
            return (int)s_getLandingState.Invoke(null, s_args1);
        }
        catch (Exception) { return -1; }
    }
}
