using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Entities.Static;

namespace GameplayPP;

/// <summary>
/// Vehicle pathfinding: patches StaticEntity.AlwaysUseCustomPfTargetTiles
/// (vanilla: StaticEntity returns false -> only the building's own tiles, which may be BLOCKED):
/// for our built Parking HQ / Excavator Parking -> true, and GetCustomPfTargetTiles()
/// returns THE REGISTERED QUEUE ENTRY TILE. Unregistered / unmanaged entities fall back to vanilla.
/// </summary>
public static class ParkingQueueEntryPatch {
  public static void Apply(Harmony harmony) {
    try {
      Type t = typeof(StaticEntity);
      var pAlways = t.GetProperty("AlwaysUseCustomPfTargetTiles", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
      MethodInfo mAlways = pAlways?.GetGetMethod(nonPublic: true);
      // Each member is patched only if found; a missing one leaves that half on vanilla behaviour.
      if (mAlways != null) {
        harmony.Patch(mAlways, prefix: new HarmonyMethod(typeof(ParkingQueueEntryPatch).GetMethod(nameof(AlwaysUse_Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
      }
      MethodInfo mTiles = t.GetMethod("GetCustomPfTargetTiles", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
      if (mTiles != null) {
        harmony.Patch(mTiles, prefix: new HarmonyMethod(typeof(ParkingQueueEntryPatch).GetMethod(nameof(GetTiles_Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
      }
    } catch (Exception) {
    }
  }

  // 0 = not managed, 1 = Parking HQ, 2 = Excavator Parking (ALREADY BUILT only).
  private static int KindOf(StaticEntity e) {
    try {
      if (e == null) {
        return 0;
      }
      // Sites still under construction return 0, so construction deliveries keep targeting the
      // building's own tiles.
      IStaticEntity se = e; // the instance can still be under construction (IsConstructed==false).
      if (se == null || !se.IsConstructed) {
        return 0;
      }
      string id = e.Prototype?.Id.Value;
      if (id == null) {
        return 0;
      }
      if (id == global::GameplayPP.ParkingHouseData.ParkingHQId.Value) {
        return 1;
      }
      if (id == global::GameplayPP.ExcavatorParkingData.ExcavatorParkingId.Value) {
        return 2;
      }
    } catch {
      // ignored
    }
    return 0;
  }

  private static bool AlwaysUse_Prefix(StaticEntity __instance, ref bool __result) {
    // Only built managed buildings are forced onto custom target tiles; every other entity keeps
    // the vanilla result.
    if (KindOf(__instance) != 0) {
      __result = true;
      return false;
    }
    return true;
  }

  /// <summary>
  /// retryNumber is not used, so every retry gets the same single entry tile.
  /// </summary>
  private static bool GetTiles_Prefix(StaticEntity __instance, int retryNumber, Lyst<Tile2i> outTiles, ref bool __result) {
    try {
      int kind = KindOf(__instance);
      if (kind == 0) {
        return true; // not managed: vanilla (=the building's exact tiles).
      }
      Tile2i et;
      bool found = kind == 1
          ? global::GameplayPP.ParkingHQManager.TryGetEntryTile(__instance.Id.Value, out et)
          : global::GameplayPP.ExcavatorParkingManager.TryGetEntryTile(__instance.Id.Value, out et);
      if (!found) {
        return true; // not registered yet: neutral vanilla.
      }
      // Only the registered entry tile is offered, so vehicles path to it and not to the
      // building's own tiles.
      outTiles.Add(et);
      __result = true;
      return false;
    } catch (Exception) {
      return true;
    }
  }
}
