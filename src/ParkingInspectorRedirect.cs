using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Entities;
using Mafi.Unity;
using Mafi.Unity.Ui;

namespace GameplayPP;

/// <summary>
/// Redirects InspectorsManager.TryActivateFor (Mafi's switch with Excavator / Heliport /
/// transports / RTG) to OUR custom inspectors for Parking HQ + Excavator Parking + Heliport
/// HQ. One shared context.
/// </summary>
public static class ParkingInspectorRedirect {
  internal static UiContext Context;
  private static FieldInfo s_clickSoundField;
  private static FieldInfo s_existingField;
  private static ParkingInspector s_hq;
  private static ParkingInspector s_exc;
  private static HeliportInspector s_heli;

  /// <summary>
  /// A new UI context drops the cached inspectors and the registration set, so they are rebuilt for
  /// this context and added again to the new manager.
  /// </summary>
  public static void SetContext(UiContext ctx) {
    Context = ctx;
    s_hq = null;
    s_exc = null;
    s_heli = null;
    _s_registered.Clear();
  }

  public static void Apply(Harmony harmony) {
    try {
      System.Type imType = ResolveInspectorsManagerType();
      if (imType == null) {
        return;
      }
      // Matches TryActivateFor(IEntity, out IEntityInspector) by exact signature. If it is not
      // found, nothing is patched and every click keeps the vanilla inspector.
      var mTry = imType.GetMethod("TryActivateFor", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null,
          new[] { typeof(IEntity), typeof(IEntityInspector).MakeByRefType() }, null);
      if (mTry == null || mTry.GetParameters().Length != 2) {
        return;
      }
      // Either field may stay null; PlayClick and RegisterOnce then do nothing.
      s_clickSoundField = imType.GetField("m_inspectorClickSound", BindingFlags.NonPublic | BindingFlags.Instance);
      s_existingField = imType.GetField("m_existingInstances", BindingFlags.NonPublic | BindingFlags.Instance);
      harmony.Patch(mTry, prefix: new HarmonyMethod(typeof(ParkingInspectorRedirect), nameof(TryActivateForPrefix)));
    } catch (Exception) {
    }
  }

  // Look in the game's UI assembly first for the real InspectorsManager, then in all loaded assemblies.
  private static Type ResolveInspectorsManagerType() {
    try {
      Type ownType = typeof(Mafi.Unity.UiToolkit.Library.PanelWithHeader); // a type from the game's UI assembly
      Type t = ownType.Assembly.GetType("Mafi.Unity.Ui.InspectorsManager");
      if (t != null) {
        return t;
      }
    } catch {
      // ignored
    }
    try {
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
        Type t = asm.GetType("Mafi.Unity.Ui.InspectorsManager");
        if (t != null) {
          return t;
        }
      }
    } catch {
      // ignored
    }
    return null;
  }

  public static bool TryActivateForPrefix(object __instance, IEntity entity, ref IEntityInspector inspector, ref bool __result) {
    try {
      string id = (entity as Mafi.Core.Entities.Static.IStaticEntity)?.Prototype?.Id.Value;
      if (id == null) {
        return true;
      }
      bool isHq = id == ParkingHouseData.ParkingHQId.Value;
      bool isExc = id == ExcavatorParkingData.ExcavatorParkingId.Value;
      bool isHeli = id == HeliportHQData.HeliportHQId.Value;
      // NO regression on the vanilla inspectors (transports / RTG / …): everything but our
      // 3 target HQs is transmitted as-is.
      if (!isHq && !isExc && !isHeli) {
        return true;
      }
      if (Context == null) {
        return true; // no context: Mafi's vanilla inspector.
      }
      // One inspector per kind is built on first use and shared by every building of that kind;
      // the bool argument selects the excavator variant.
      IEntityInspector target = isHeli ? (s_heli ?? (s_heli = new HeliportInspector(Context))) : isExc ? (s_exc ?? (s_exc = new ParkingInspector(Context, true))) : (s_hq ?? (s_hq = new ParkingInspector(Context, false)));
      // Clicking the entity already shown reuses the open inspector without calling Activate
      // again.
      if (target.IsActive && ReferenceEquals(target.EntityUntyped, entity)) {
        PlayClick(__instance);
        inspector = target;
        __result = true;
        // Returning false skips the vanilla switch, so inspector and __result must be set here.
        return false;
      }
      RegisterOnce(__instance, target);
      target.Activate(entity);
      (target as ParkingInspector)?.SyncToEntity();
      (target as HeliportInspector)?.SyncToEntity();
      PlayClick(__instance);
      inspector = target;
      __result = true;
      return false;
    } catch (Exception) {
      return true;
    }
  }

  // ------------- helpers (reflection, no compile dependency on InspectorsManager) -------------

  private static void PlayClick(object mgr) {
    try {
      if (s_clickSoundField == null || mgr == null) {
        return;
      }
      object sound = s_clickSoundField.GetValue(mgr);
      sound?.GetType().GetMethod("Play", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null)?.Invoke(sound, null);
    } catch {
    }
  }

  /// <summary>
  /// Inspectors already added to the manager's instance list; only SetContext clears it.
  /// </summary>
  private static readonly HashSet<object> _s_registered = new();

  private static void RegisterOnce(object mgr, object insp) {
    try {
      if (s_existingField == null || mgr == null || insp == null) {
        return;
      }
      // Mafi fails an assert if an IDENTICAL inspector is Added twice (same instance = our
      // singletons, possible when switching tabs without going through Close).
      if (!_s_registered.Add(insp)) {
        return;
      }
      object list = s_existingField.GetValue(mgr);
      // The list's Add is called by reflection, so the manager's field type is not needed at
      // compile time.
      list?.GetType().GetMethod("Add")?.Invoke(list, new object[] { insp });
    } catch (Exception) {
      // ignored
    }
  }
}
