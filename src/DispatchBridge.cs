/*
 * Reads and drives a helicopter dispatcher's private static state through reflection. Resolve runs
 * on the first use of any public member and looks up the dispatcher type and its fields and
 * methods by name, caching the handles in static fields for every later call. TryGetManagedDepot
 * and the HomeByHeli and FreeStandsByDepot properties read the dispatcher's dictionaries.
 * TryReleaseParkedHeli and TryRecallHeliHome look up a port by depot id in the ports dictionary
 * and then invoke a dispatcher method with it. A missing handle or a thrown exception gives false
 * or null to the caller instead of an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Vehicles.Trucks;

namespace GameplayPP;

/// <summary>
/// Access to the Heliport dispatcher's internal bookkeeping. The dispatcher keeps its state
/// private, so everything is accessed reflectively and any failure simply reports nothing.
/// </summary>
internal static class DispatchBridge
{
    // Managed.State value of a parked helicopter.
    private const int ST_PARKED = 10;

    /// <summary>
    /// Set once and never cleared, so a failed lookup is not retried: the handles it missed stay
    /// null for the rest of the session and every member checks them before use.
    /// </summary>
    private static bool s_resolved;
    private static FieldInfo s_homeField;
    private static FieldInfo s_freeStandsField;
    private static FieldInfo s_heliField;
    private static FieldInfo s_portsField;
    private static MethodInfo s_abortManaged;
    private static MethodInfo s_tryBeginReturn;
    private static FieldInfo s_managedState;
    private static FieldInfo s_managedDepotId;

    private static void Resolve()
    {
        if (s_resolved) return;
        // Marked before the try block, so a lookup that throws halfway still counts as resolved
        // and keeps the handles it already found.
        s_resolved = true;

        try
        {
            Type dispatch = AccessTools.TypeByName("CargoHelicopter.Heliport.HeliportDispatch");
            // No warning on this path; every handle stays null, and each public member then
            // returns false or null.
            if (dispatch == null) return;

            s_homeField = AccessTools.Field(dispatch, "s_homeDepotByHeli");
            s_freeStandsField = AccessTools.Field(dispatch, "s_freeStandsByDepot");
            // This only logs a warning; a null field here makes HomeByHeli or FreeStandsByDepot
            // return null while the release and recall paths can still resolve.
            if (s_homeField == null || s_freeStandsField == null)
            {
                Log.Warning("[GP++] HeliportHQ: dispatcher fields not found - HQ priority inactive");
            }

            // Release path: parked helis get their home reassigned.
            s_heliField = AccessTools.Field(dispatch, "s_heli");
            s_portsField = AccessTools.Field(dispatch, "s_ports");
            s_abortManaged = AccessTools.Method(dispatch, "AbortManaged");
            s_tryBeginReturn = AccessTools.Method(dispatch, "TryBeginReturn");
            if (s_tryBeginReturn == null)
            {
                Log.Warning("[GP++] HeliportHQ: dispatcher return path not found - stranded helis will not be recalled");
            }
            // Managed is a type nested in the dispatcher, and the values in the s_heli dictionary
            // are read through its State and DepotId fields.
            Type managed = AccessTools.Inner(dispatch, "Managed");
            if (managed != null)
            {
                s_managedState = AccessTools.Field(managed, "State");
                s_managedDepotId = AccessTools.Field(managed, "DepotId");
            }
            if (s_heliField == null || s_portsField == null || s_abortManaged == null || s_managedState == null || s_managedDepotId == null)
            {
                Log.Warning("[GP++] HeliportHQ: dispatcher release path not found - parked helis will only rehome after their next job cycle");
            }
        }
        catch (Exception) { }
    }

    /// <summary>Home depot id of a managed helicopter, or -1.</summary>
    public static bool TryGetManagedDepot(int heliId, out int depotId)
    {
        depotId = -1;
        Resolve();
        // Needs only the heli dictionary and the DepotId field, so this can succeed even when the
        // release path is incomplete.
        if (s_heliField == null || s_managedDepotId == null) return false;
        try
        {
            IDictionary map = s_heliField.GetValue(null) as IDictionary;
            // heliId is boxed as an int, so it matches only if the dictionary's keys are ints.
            if (map == null || !map.Contains(heliId)) return false;
            object managed = map[heliId];
            if (managed == null) return false;
            // Convert.ToInt32 accepts any convertible numeric field type, not only an int field.
            depotId = Convert.ToInt32(s_managedDepotId.GetValue(managed));
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Releases a helicopter the dispatcher has parked (state ST_PARKED), pointing it at its current depot.
    /// Returns true when the helicopter was released or never was managed.
    /// </summary>
    public static bool TryReleaseParkedHeli(int heliId)
    {
        Resolve();
        if (s_heliField == null || s_portsField == null || s_abortManaged == null || s_managedState == null || s_managedDepotId == null)
        {
            return false;
        }

        try
        {
            IDictionary map = s_heliField.GetValue(null) as IDictionary;
            if (map == null) return false;
            // A heli missing from the dictionary is not managed, so there is nothing to release
            // and the caller gets true.
            if (!map.Contains(heliId)) return true;

            object managed = map[heliId];
            if (managed == null) return false;
            // Any state other than ST_PARKED returns false without touching the dispatcher; for
            // example, a heli in state 3 stays as it is and false is returned.
            if (Convert.ToInt32(s_managedState.GetValue(managed)) != ST_PARKED) return false;

            int depotId = Convert.ToInt32(s_managedDepotId.GetValue(managed));
            object port = null;
            IDictionary ports = s_portsField.GetValue(null) as IDictionary;
            // port stays null when the depot has no entry, and AbortManaged is still invoked with
            // that null.
            if (ports != null && ports.Contains(depotId)) port = ports[depotId];

            // The argument order must match AbortManaged's parameters: heli id, port, managed
            // record, reason text; a mismatch throws inside Invoke and the catch returns false.
            s_abortManaged.Invoke(null, new[] { (object)heliId, port, managed, "Helicopter HQ priority rehome" });
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Lets callers skip preparing a recall when the return path is not available; it checks the
    /// same handles as TryRecallHeliHome.
    /// </summary>
    public static bool CanRecallHome { get { Resolve(); return s_tryBeginReturn != null && s_portsField != null; } }

    public static bool TryRecallHeliHome(int depotId, Mafi.Core.Vehicles.Trucks.Truck truck, int heliId)
    {
        Resolve();
        if (s_tryBeginReturn == null || s_portsField == null || truck == null) return false;
        try
        {
            IDictionary ports = s_portsField.GetValue(null) as IDictionary;
            // An unknown depot id returns false before the dispatcher is called.
            if (ports == null || !ports.Contains(depotId)) return false;
            object port = ports[depotId];
            if (port == null) return false;

            // The fifth argument passes false to TryBeginReturn; only a boxed true result counts
            // as success, so any other return value gives false.
            object ret = s_tryBeginReturn.Invoke(null, new object[] { port, depotId, truck, heliId, false });
            return ret is bool b && b;
        }
        catch (Exception) { return false; }
    }

    public static IDictionary<int, int> HomeByHeli
    {
        get
        {
            Resolve();
            // GetValue hands back the object held in the dispatcher's field, so changes made
            // through this dictionary change the dispatcher's state; the result is null when the
            // field does not implement IDictionary<int, int>.
            try { return s_homeField?.GetValue(null) as IDictionary<int, int>; }
            catch (Exception) { return null; }
        }
    }

    public static IDictionary<int, int> FreeStandsByDepot
    {
        get
        {
            Resolve();
            try { return s_freeStandsField?.GetValue(null) as IDictionary<int, int>; }
            catch (Exception) { return null; }
        }
    }
}
