/*
 * Installs Harmony patches that change bridge behaviour for vehicles, and offers two helpers that
 * edit road and vehicle prototypes. A prefix rewrites the lane mask of each new road connection on
 * bridges, postfixes attach a BridgeVehicleScaler to the visuals of selected trucks and
 * excavators, and a prefix/postfix pair re-runs ApplyNewSpeed after RenderUpdateAfterSync while a
 * ground entity follows road height or is in road-mode cooldown. Apply resolves the reflection
 * handles first, and BuildFastAccessors turns them into emitted delegates; when a delegate cannot
 * be built, the render hooks fall back to plain reflection on the same handles.
 * ShiftBridgeLanesToCenter and PatchVehicleLaneMasks work directly on a ProtosDb and depend only
 * on BridgeVehicleScaler settings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Prototypes;
using Mafi.Core.Roads;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Dynamic;
using UnityEngine;

namespace GameplayPP;

public static class BridgeAccessPatch
{
    /// <summary>
    /// Holds the entity's m_sync field, whose value carries the FollowRoadHeight property when it
    /// exists.
    /// </summary>
    private static FieldInfo s_simSnapshotField;
    private static PropertyInfo s_followRoadHeightProp;
    /// <summary>
    /// Used only when FollowRoadHeight cannot be found on the m_sync snapshot type.
    /// </summary>
    private static FieldInfo s_followRoadHeightField;
    private static FieldInfo s_roadModeCooldownField;
    /// <summary>
    /// Holds the entity's m_syncPose field; SpeedTpt and SteeringAngleRad are looked up on this
    /// field's type, not on the entity.
    /// </summary>
    private static FieldInfo s_syncPoseField;
    private static FieldInfo s_speedTptField;
    private static FieldInfo s_steeringAngleField;

    /// <summary>
    /// Caches ApplyNewSpeed per runtime entity type, null included, so a type that lacks the method
    /// is looked up only once.
    /// </summary>
    private static readonly Dictionary<Type, System.Reflection.MethodInfo> s_applyNewSpeedCache = new();

    /// <summary>
    /// Emitted invokers per runtime entity type; a null entry means emission failed or was skipped,
    /// and the postfix then falls back to MethodInfo.Invoke from s_applyNewSpeedCache.
    /// </summary>
    private static readonly Dictionary<Type, Action<DynamicGroundEntityMb, GameTime, float, float>> s_applyNewSpeedFast = new();

    /// <summary>
    /// These delegates stay null until BuildFastAccessors succeeds; each render hook checks them
    /// and falls back to the FieldInfo and PropertyInfo handles above.
    /// </summary>
    private static Func<DynamicGroundEntityMb, bool> s_followGetter;
    private static Func<DynamicGroundEntityMb, int> s_cooldownGetter;
    private static Func<DynamicGroundEntityMb, float> s_speedTptGetter;
    private static Func<DynamicGroundEntityMb, float> s_steeringGetter;
    private static Func<DynamicGroundEntityMb, bool> s_hasSyncPoseGetter;

    /// <summary>
    /// Call once with the mod's Harmony instance. Every lookup result is null-checked, so a missing
    /// type, method or field skips only the patch that needs it.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        // Patches are applied in order. An exception stops the later ones and is logged, while
        // those already applied stay in place.
        try
        {
            Type clearancePathabilityProviderType = GameplayReflection.GetTypeOrWarn("Mafi.Core.PathFinding.ClearancePathabilityProvider, Mafi.Core", "Gameplay++ bridge access (vehicle lane masks)");
            // The lane-mask prefix is installed whenever roadConnectionAdded is found, whatever
            // the bridge settings are; the prefix itself checks the mode each time it runs.
            if (clearancePathabilityProviderType != null)
            {
                MethodInfo roadConnectionAddedMethod = GameplayReflection.GetMethodOrWarn(clearancePathabilityProviderType, "roadConnectionAdded", BindingFlags.NonPublic | BindingFlags.Instance, "Gameplay++ bridge access (vehicle lane masks)");
                if (roadConnectionAddedMethod != null)
                {
                    harmony.Patch(roadConnectionAddedMethod, prefix: new HarmonyMethod(typeof(BridgeAccessPatch), nameof(RoadConnectionAdded_Prefix)));
                }
            }

            Type truckMbFactoryType = GameplayReflection.GetTypeOrWarn("Mafi.Unity.Vehicles.TruckMbFactory, Mafi.Unity", "Gameplay++ Terex truck visual scaling");
            if (truckMbFactoryType != null)
            {
                MethodInfo createTruckMethod = GameplayReflection.GetMethodOrWarn(truckMbFactoryType, "Create", BindingFlags.Public | BindingFlags.Instance, "Gameplay++ Terex truck visual scaling");
                if (createTruckMethod != null)
                {
                    harmony.Patch(createTruckMethod, postfix: new HarmonyMethod(typeof(BridgeAccessPatch), nameof(TruckCreate_Postfix)));
                }
            }

            Type excavatorMbFactoryType = GameplayReflection.GetTypeOrWarn("Mafi.Unity.Vehicles.ExcavatorMbFactory, Mafi.Unity", "Gameplay++ HugeExcavator visual scaling");
            if (excavatorMbFactoryType != null)
            {
                MethodInfo createExcMethod = GameplayReflection.GetMethodOrWarn(excavatorMbFactoryType, "Create", BindingFlags.Public | BindingFlags.Instance, "Gameplay++ HugeExcavator visual scaling");
                if (createExcMethod != null)
                {
                    harmony.Patch(createExcMethod, postfix: new HarmonyMethod(typeof(BridgeAccessPatch), nameof(ExcavatorCreate_Postfix)));
                }
            }

            Type dynGroundType = GameplayReflection.GetTypeOrWarn("Mafi.Unity.Entities.Dynamic.DynamicGroundEntityMb, Mafi.Unity", "Gameplay++ bridge wheel-spin fix");
            if (dynGroundType != null)
            {
                // The render hooks need the method, a follow-road-height source, the cooldown
                // field, the sync pose field and both pose members; if any one is missing they are
                // not installed.
                MethodInfo renderMethod = GameplayReflection.GetMethodOrWarn(dynGroundType, "RenderUpdateAfterSync",
                    BindingFlags.Instance | BindingFlags.Public, "Gameplay++ bridge wheel-spin fix");
                s_roadModeCooldownField = GameplayReflection.GetFieldOrWarn(dynGroundType, "m_roadModeCooldown",
                    BindingFlags.Instance | BindingFlags.NonPublic, "Gameplay++ bridge wheel-spin fix");
                s_syncPoseField = GameplayReflection.GetFieldOrWarn(dynGroundType, "m_syncPose",
                    BindingFlags.Instance | BindingFlags.NonPublic, "Gameplay++ bridge wheel-spin fix");

                // FollowRoadHeight is read either as a public property of the m_sync snapshot
                // or, when that is missing, from a private field on the entity itself.
                s_simSnapshotField = GameplayReflection.GetFieldOrWarn(dynGroundType, "m_sync",
                    BindingFlags.Instance | BindingFlags.NonPublic, "Gameplay++ bridge wheel-spin fix");
                // With no m_sync field the property lookup is skipped and s_followRoadHeightProp
                // stays null, so the private-field fallback below is tried.
                if (s_simSnapshotField != null)
                {
                    s_followRoadHeightProp = GameplayReflection.GetPropertyOrWarn(
                        s_simSnapshotField.FieldType, "FollowRoadHeight",
                        BindingFlags.Instance | BindingFlags.Public, "Gameplay++ bridge wheel-spin fix");
                }
                if (s_followRoadHeightProp == null)
                {
                    s_followRoadHeightField = GameplayReflection.GetFieldOrWarn(dynGroundType, "m_simFollowRoadHeight",
                        BindingFlags.Instance | BindingFlags.NonPublic, "Gameplay++ bridge wheel-spin fix");
                }

                bool followFound = s_followRoadHeightProp != null || s_followRoadHeightField != null;

                if (renderMethod != null && followFound && s_roadModeCooldownField != null && s_syncPoseField != null)
                {
                    // SpeedTpt and SteeringAngleRad are members of the pose value, so they are
                    // looked up on the declared type of m_syncPose.
                    Type syncType = s_syncPoseField.FieldType;
                    s_speedTptField    = GameplayReflection.GetFieldOrWarn(syncType, "SpeedTpt",
                        BindingFlags.Instance | BindingFlags.Public, "Gameplay++ bridge wheel-spin fix");
                    s_steeringAngleField = GameplayReflection.GetFieldOrWarn(syncType, "SteeringAngleRad",
                        BindingFlags.Instance | BindingFlags.Public, "Gameplay++ bridge wheel-spin fix");

                    if (s_speedTptField != null && s_steeringAngleField != null)
                    {
                        // Accessors are built before the hooks are patched in, so the first render
                        // call can already use the delegates.
                        BuildFastAccessors();
                        harmony.Patch(renderMethod, prefix: new HarmonyMethod(typeof(BridgeAccessPatch),
                            nameof(RenderUpdateAfterSync_Prefix)), postfix: new HarmonyMethod(typeof(BridgeAccessPatch),
                            nameof(RenderUpdateAfterSync_Postfix)));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, and patches installed before the exception stay active.
            Log.Warning("[GP++] bridge access patches failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Harmony prefix with a ref parameter: replacing conn here changes the connection that the
    /// original roadConnectionAdded goes on to register.
    /// </summary>
    public static void RoadConnectionAdded_Prefix(ref GraphTerrainConnection conn)
    {
        int mode = BridgeVehicleScaler.GetBridgeMode();
        // Mode 0 turns bridge changes off, so the connection is left exactly as the game built it.
        if (mode == 0)
            return;

        byte laneMask = (byte)conn.RoadLaneType;
        // Only connections whose mask has bit 8 or bit 16 set are handled; a mask such as 2
        // returns here unchanged.
        if ((laneMask & 8) == 0 && (laneMask & 16) == 0)
            return;

        // Entities that name neither bridge kind, and lookups that throw before a branch is
        // chosen, keep the default of widening.
        bool widen = true;
        try
        {
            // The bridge kind comes from the entity's ToString text. A null entity gives an empty
            // string, which matches neither branch.
            string connDbg = conn.Entity?.ToString() ?? "";
            if (connDbg.Contains("Truss"))
                widen = BridgeVehicleScaler.IsTrussEnabled();
            else if (connDbg.Contains("CableStayed"))
                widen = BridgeVehicleScaler.IsCableEnabled();
        }
        catch (Exception) { }

        if (widen)
        {
            // Widening sets the two low bits, for example 8 becomes 11; if both are already set
            // the mask is unchanged and no new connection is made.
            byte newMask = (byte)(laneMask | 3);
            if (newMask != laneMask)
            {
                conn = GraphConnectionCompat.Recreate(conn, (RoadLaneType)newMask);
            }
        }
        else
        {
            // Narrowing clears the two low bits, for example 11 becomes 8, so the kind that is
            // turned off loses exactly what widening adds.
            byte newMask = (byte)(laneMask & ~3);
            if (newMask != laneMask)
            {
                conn = GraphConnectionCompat.Recreate(conn, (RoadLaneType)newMask);
            }
        }
    }

    /// <summary>
    /// Harmony postfix on TruckMbFactory.Create; __result is the visual object that the factory
    /// built for this truck.
    /// </summary>
    public static void TruckCreate_Postfix(Truck entity, EntityMb __result)
    {
        // Only these four truck prototype ids are scaled; any other truck returns here unchanged.
        if (entity.Prototype.Id != TerexTruckData.TerexId && entity.Prototype.Id != TerexTruckData.TerexHydrogenId && entity.Prototype.Id != new DynamicEntityProto.ID("TruckTerexS") && entity.Prototype.Id != new DynamicEntityProto.ID("TruckTerexBattery"))
            return;

        GameObject go = __result?.gameObject;
        if (go == null)
            return;

        // Skipping objects that already carry a scaler keeps a second Create call on the same
        // object from adding another component.
        if (go.GetComponent<BridgeVehicleScaler>() != null)
            return;

        var scaler = go.AddComponent<BridgeVehicleScaler>();
        // Trucks get base scale 0.952 and true as the second SetEntityId argument, while
        // excavators below use 1.1 and false.
        scaler.SetBaseScale(0.952f);
        scaler.SetEntityId(entity.Id.Value, true);
    }

    public static void ExcavatorCreate_Postfix(Excavator entity, EntityMb __result)
    {
        // Same flow as the truck postfix, limited to the three huge excavator prototype ids.
        if (entity.Prototype.Id != HugeExcavatorData.HugeExcavatorId && entity.Prototype.Id != HugeExcavatorData.HugeExcavatorHydrogenId && entity.Prototype.Id != new DynamicEntityProto.ID("ExcavatorHugeS"))
            return;

        GameObject go = __result?.gameObject;
        if (go == null)
            return;

        if (go.GetComponent<BridgeVehicleScaler>() != null)
            return;

        var scaler = go.AddComponent<BridgeVehicleScaler>();
        scaler.SetBaseScale(1.1f);
        scaler.SetEntityId(entity.Id.Value, false);
    }

    /// <summary>
    /// Each delegate is built only when the reflected member has exactly the type its delegate
    /// returns; otherwise it stays null and the hooks use reflection for that value.
    /// </summary>
    private static void BuildFastAccessors()
    {
        try
        {
            if (s_roadModeCooldownField != null && s_roadModeCooldownField.FieldType == typeof(int))
            {
                s_cooldownGetter = EmitFieldGetter<int>(s_roadModeCooldownField, null);
            }
            if (s_simSnapshotField != null && s_followRoadHeightProp != null && s_followRoadHeightProp.PropertyType == typeof(bool))
            {
                s_followGetter = EmitSnapshotPropGetter(s_simSnapshotField, s_followRoadHeightProp);
            }
            else if (s_followRoadHeightField != null && s_followRoadHeightField.FieldType == typeof(bool))
            {
                s_followGetter = EmitFieldGetter<bool>(s_followRoadHeightField, null);
            }
            if (s_syncPoseField != null && s_speedTptField != null && s_speedTptField.FieldType == typeof(float)
                && s_steeringAngleField != null && s_steeringAngleField.FieldType == typeof(float))
            {
                s_speedTptGetter = EmitFieldGetter<float>(s_syncPoseField, s_speedTptField);
                s_steeringGetter = EmitFieldGetter<float>(s_syncPoseField, s_steeringAngleField);
                // A struct-typed pose can never be null, so the null-check delegate is built only
                // for reference types; the postfix skips the check when it is null.
                if (!s_syncPoseField.FieldType.IsValueType)
                {
                    s_hasSyncPoseGetter = EmitNotNullGetter(s_syncPoseField);
                }
            }
        }
        catch (Exception)
        {
            // Any emit failure resets every delegate, so the hooks never mix a partly built set;
            // they take the reflection path as a whole.
            s_followGetter = null;
            s_cooldownGetter = null;
            s_speedTptGetter = null;
            s_steeringGetter = null;
            s_hasSyncPoseGetter = null;
        }
    }

    /// <summary>
    /// Emits a method that reads entity.first, or entity.first.second when second is given. Because
    /// the DynamicMethod skips visibility checks, private fields can be read without per-call
    /// reflection.
    /// </summary>
    private static Func<DynamicGroundEntityMb, T> EmitFieldGetter<T>(FieldInfo first, FieldInfo second)
    {
        var dm = new System.Reflection.Emit.DynamicMethod("gp_get_" + first.Name + (second != null ? "_" + second.Name : ""),
            typeof(T), new[] { typeof(DynamicGroundEntityMb) }, typeof(BridgeAccessPatch).Module, true);
        var il = dm.GetILGenerator();
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
        il.Emit(System.Reflection.Emit.OpCodes.Ldfld, first);
        if (second != null)
        {
            il.Emit(System.Reflection.Emit.OpCodes.Ldfld, second);
        }
        il.Emit(System.Reflection.Emit.OpCodes.Ret);
        return (Func<DynamicGroundEntityMb, T>)dm.CreateDelegate(typeof(Func<DynamicGroundEntityMb, T>));
    }

    /// <summary>
    /// Returns null when the property has no getter; s_followGetter then stays null and the prefix
    /// reads the value by reflection.
    /// </summary>
    private static Func<DynamicGroundEntityMb, bool> EmitSnapshotPropGetter(FieldInfo structField, PropertyInfo prop)
    {
        var getter = prop.GetGetMethod(true);
        if (getter == null) return null;
        var dm = new System.Reflection.Emit.DynamicMethod("gp_get_follow",
            typeof(bool), new[] { typeof(DynamicGroundEntityMb) }, typeof(BridgeAccessPatch).Module, true);
        var il = dm.GetILGenerator();
        // Calling an instance getter on a struct needs an address, so the field value is copied
        // into a local and the local's address is passed; the getter runs on that copy.
        if (structField.FieldType.IsValueType)
        {
            var loc = il.DeclareLocal(structField.FieldType);
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            il.Emit(System.Reflection.Emit.OpCodes.Ldfld, structField);
            il.Emit(System.Reflection.Emit.OpCodes.Stloc, loc);
            il.Emit(System.Reflection.Emit.OpCodes.Ldloca, loc);
            il.Emit(System.Reflection.Emit.OpCodes.Call, getter);
        }
        else
        {
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            il.Emit(System.Reflection.Emit.OpCodes.Ldfld, structField);
            // For a reference-typed snapshot the getter is called on the object directly, with
            // virtual dispatch.
            il.Emit(System.Reflection.Emit.OpCodes.Callvirt, getter);
        }
        il.Emit(System.Reflection.Emit.OpCodes.Ret);
        return (Func<DynamicGroundEntityMb, bool>)dm.CreateDelegate(typeof(Func<DynamicGroundEntityMb, bool>));
    }

    /// <summary>
    /// Emits entity.field != null: the unsigned compare of a reference against null yields 1 for
    /// any non-null reference and 0 for null.
    /// </summary>
    private static Func<DynamicGroundEntityMb, bool> EmitNotNullGetter(FieldInfo field)
    {
        var dm = new System.Reflection.Emit.DynamicMethod("gp_has_" + field.Name,
            typeof(bool), new[] { typeof(DynamicGroundEntityMb) }, typeof(BridgeAccessPatch).Module, true);
        var il = dm.GetILGenerator();
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
        il.Emit(System.Reflection.Emit.OpCodes.Ldfld, field);
        il.Emit(System.Reflection.Emit.OpCodes.Ldnull);
        il.Emit(System.Reflection.Emit.OpCodes.Cgt_Un);
        il.Emit(System.Reflection.Emit.OpCodes.Ret);
        return (Func<DynamicGroundEntityMb, bool>)dm.CreateDelegate(typeof(Func<DynamicGroundEntityMb, bool>));
    }

    /// <summary>
    /// Builds a typed call to ApplyNewSpeed. It returns null unless the method takes exactly
    /// (GameTime, float, float), which is the shape the postfix passes.
    /// </summary>
    private static Action<DynamicGroundEntityMb, GameTime, float, float> EmitApplyNewSpeedInvoker(MethodInfo method)
    {
        var parms = method.GetParameters();
        if (parms.Length != 3 || parms[0].ParameterType != typeof(GameTime)
            || parms[1].ParameterType != typeof(float) || parms[2].ParameterType != typeof(float))
            return null;

        Type declaring = method.DeclaringType;
        var dm = new System.Reflection.Emit.DynamicMethod("gp_apply_" + declaring.Name,
            typeof(void), new[] { typeof(DynamicGroundEntityMb), typeof(GameTime), typeof(float), typeof(float) },
            typeof(BridgeAccessPatch).Module, true);
        var il = dm.GetILGenerator();
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
        // The entity arrives typed as DynamicGroundEntityMb, so it is cast to the method's
        // declaring type before the call.
        il.Emit(System.Reflection.Emit.OpCodes.Castclass, declaring);
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_2);
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_3);
        // Virtual methods are called with callvirt so an override on the runtime type is the one
        // that runs.
        il.Emit(method.IsVirtual ? System.Reflection.Emit.OpCodes.Callvirt : System.Reflection.Emit.OpCodes.Call, method);
        il.Emit(System.Reflection.Emit.OpCodes.Ret);
        return (Action<DynamicGroundEntityMb, GameTime, float, float>)dm.CreateDelegate(typeof(Action<DynamicGroundEntityMb, GameTime, float, float>));
    }

    /// <summary>
    /// Harmony passes the out __state from this prefix to the postfix of the same call; it records
    /// whether the entity needs its speed reapplied once the original has run.
    /// </summary>
    public static void RenderUpdateAfterSync_Prefix(
        DynamicGroundEntityMb __instance,
        out bool __state)
    {
        __state = false;
        try
        {
            if (s_followGetter != null && s_cooldownGetter != null)
            {
                // The delegate path returns early; the reflection path below computes the same
                // condition.
                __state = s_followGetter(__instance) || s_cooldownGetter(__instance) > 0;
                return;
            }

            bool followHeight;
            if (s_simSnapshotField != null && s_followRoadHeightProp != null)
            {
                object sim = s_simSnapshotField.GetValue(__instance);
                followHeight = (bool)s_followRoadHeightProp.GetValue(sim);
            }
            else
            {
                followHeight = (bool)s_followRoadHeightField.GetValue(__instance);
            }
            int cooldown = (int)s_roadModeCooldownField.GetValue(__instance);

            // True when the entity follows road height or still has a road-mode cooldown above
            // zero; a cooldown of 0 with no road following gives false.
            __state = followHeight || cooldown > 0;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs after RenderUpdateAfterSync and feeds the synced speed and steering angle back into the
    /// entity's own ApplyNewSpeed.
    /// </summary>
    public static void RenderUpdateAfterSync_Postfix(
        DynamicGroundEntityMb __instance,
        GameTime time,
        bool __state)
    {
        if (!__state)
            return;
        try
        {
            float speedTpt;
            float steering;
            if (s_speedTptGetter != null && s_steeringGetter != null)
            {
                // With a reference-typed pose, a null pose ends the postfix before its members are
                // read.
                if (s_hasSyncPoseGetter != null && !s_hasSyncPoseGetter(__instance))
                    return;
                speedTpt = s_speedTptGetter(__instance);
                steering = s_steeringGetter(__instance);
            }
            else
            {
                object syncPose = s_syncPoseField.GetValue(__instance);
                if (syncPose == null)
                    return;
                speedTpt = (float)s_speedTptField.GetValue(syncPose);
                steering = (float)s_steeringAngleField.GetValue(syncPose);
            }

            Type instType = __instance.GetType();
            // The invoker is resolved once per runtime type, on first use; later calls for that
            // type only do the dictionary lookup.
            if (!s_applyNewSpeedFast.TryGetValue(instType, out var fastInvoker))
            {
                if (!s_applyNewSpeedCache.TryGetValue(instType, out var method))
                {
                    method = instType.GetMethod("ApplyNewSpeed",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    s_applyNewSpeedCache[instType] = method;
                }
                fastInvoker = null;
                if (method != null)
                {
                    try { fastInvoker = EmitApplyNewSpeedInvoker(method); }
                    catch (Exception) { }
                }
                // The invoker is stored even when null, so a failed emission is not retried on
                // each frame.
                s_applyNewSpeedFast[instType] = fastInvoker;
            }

            if (fastInvoker != null)
            {
                fastInvoker(__instance, time, speedTpt, steering);
            }
            else if (s_applyNewSpeedCache.TryGetValue(instType, out var m) && m != null)
            {
                m.Invoke(__instance, new object[] { time, speedTpt, steering });
            }
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Rewrites the lanes of bridge road prototypes in place. Each lane with a non-zero right
    /// offset gets center samples pulled toward a paired lane and an offset moved toward zero by
    /// shiftAmount.
    /// </summary>
    public static void ShiftBridgeLanesToCenter(ProtosDb protosDb, Fix32 shiftAmount)
    {
        try
        {
            Type roadBaseType = typeof(RoadEntityProtoBase);
            // LanesSpecs, LanesTrajectories and LanesData are reached through their
            // compiler-generated backing fields so the protos can be changed after they are
            // created.
            FieldInfo specsField = roadBaseType.GetField("<LanesSpecs>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo trajectoriesField = roadBaseType.GetField("<LanesTrajectories>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo dataField = roadBaseType.GetField("<LanesData>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);

            if (specsField == null || trajectoriesField == null || dataField == null)
                return;

            foreach (RoadEntityProtoBase proto in protosDb.All<RoadEntityProtoBase>())
            {
                string typeName = proto.GetType().Name;
                // Only protos whose runtime type name is one of these two are changed; other road
                // protos are skipped.
                if (typeName != "BridgeRoadProto" && typeName != "BridgeRoadEntranceProto")
                    continue;

                var originalSpecs = (ImmutableArray<RoadLaneSpec>)specsField.GetValue(proto);
                var originalTrajectories = (ImmutableArray<RoadLaneTrajectory>)trajectoriesField.GetValue(proto);
                var originalData = (ImmutableArray<RoadLaneMetadata>)dataField.GetValue(proto);

                if (originalSpecs.Length == 0)
                    continue;

                var newTrajectories = new RoadLaneTrajectory[originalTrajectories.Length];
                var newData = new RoadLaneMetadata[originalData.Length];
                var newSpecs = new RoadLaneSpec[originalSpecs.Length];

                if (originalSpecs.Length < 2 || originalTrajectories.Length < 2)
                {
                    for (int i = 0; i < originalSpecs.Length; i++)
                    {
                        newTrajectories[i] = originalTrajectories[i];
                        newData[i] = originalData[i];
                        newSpecs[i] = originalSpecs[i];
                    }
                    continue;
                }

                // Lane 0 is paired with lane 1, and every other lane is paired with lane 0.
                var centerLaneSamples = originalTrajectories[0].LaneCenterSamples;
                var outerLaneSamples = originalTrajectories[1].LaneCenterSamples;

                // With a factor of One the blend below places each point exactly at the midpoint
                // of the two lanes.
                Fix32 blendFactor = Fix32.One;

                for (int lane = 0; lane < originalSpecs.Length; lane++)
                {
                    RoadLaneSpec spec = originalSpecs[lane];
                    RoadLaneTrajectory orig = originalTrajectories[lane];
                    RoadLaneMetadata origData = originalData[lane];

                    // Lanes with zero right offset are copied unchanged, which also keeps the sign
                    // test below from ever seeing zero.
                    if (spec.CurveRightOffset.Value.IsZero)
                    {
                        newTrajectories[lane] = orig;
                        newData[lane] = origData;
                        newSpecs[lane] = spec;
                        continue;
                    }

                    var origSamples = orig.LaneCenterSamples;
                    var otherSamples = (lane == 0) ? outerLaneSamples : centerLaneSamples;
                    var blendedSamples = new RelTile3f[origSamples.Length];

                    for (int s = 0; s < origSamples.Length; s++)
                    {
                        var origPt = origSamples[s];
                        // The other lane is walked backwards, with indices clamped to its last
                        // sample. With 5 other samples, s = 0 reads index 4, s = 4 reads index 0,
                        // and s = 7 also reads index 0.
                        int otherIdx = otherSamples.Length - 1 - System.Math.Min(s, otherSamples.Length - 1);

                        var otherPt = otherSamples[otherIdx];
                        Fix32 mx = (origPt.X + otherPt.X).HalfFast;
                        Fix32 my = (origPt.Y + otherPt.Y).HalfFast;

                        // X and Y move to the midpoint of the pair while Z keeps the original
                        // height.
                        blendedSamples[s] = new RelTile3f(
                            origPt.X + (mx - origPt.X) * blendFactor,
                            origPt.Y + (my - origPt.Y) * blendFactor,
                            origPt.Z
                        );
                    }

                    // Only the center samples change; direction samples and segment length sums
                    // are reused from the original trajectory.
                    newTrajectories[lane] = new RoadLaneTrajectory(
                        ImmutableArray.ToImmutableArray(blendedSamples),
                        orig.LaneDirectionSamples,
                        orig.SegmentLengthsPrefixSums
                    );
                    newData[lane] = origData;

                    Fix32 currentOffset = spec.CurveRightOffset.Value;
                    Fix32 sign = currentOffset.IsPositive ? Fix32.One : -Fix32.One;
                    // The offset moves toward zero by shiftAmount: with a shift of 0.5, an offset
                    // of 2 becomes 1.5 and -2 becomes -1.5.
                    Fix32 newOffset = currentOffset - sign * shiftAmount;

                    newSpecs[lane] = new RoadLaneSpec(
                        spec.TrajectoryCurve,
                        newOffset.Tiles(),
                        spec.HeightCurve,
                        spec.StartType,
                        spec.EndType
                    );
                }

                trajectoriesField.SetValue(proto, ImmutableArray.ToImmutableArray(newTrajectories));
                dataField.SetValue(proto, ImmutableArray.ToImmutableArray(newData));
                specsField.SetValue(proto, ImmutableArray.ToImmutableArray(newSpecs));

                // After the lanes are written back, every entry of the transformed-trajectory
                // cache is reset to default, so none still holds trajectories built from the old
                // lanes.
                FieldInfo cacheField = roadBaseType.GetField("m_transformedTrajectoriesCache", BindingFlags.NonPublic | BindingFlags.Instance);
                if (cacheField != null)
                {
                    Array cacheArray = (Array)cacheField.GetValue(proto);
                    for (int ci = 0; ci < cacheArray.Length; ci++)
                    {
                        cacheArray.SetValue(default(ImmutableArray<RoadLaneTrajectory>), ci);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Gives vehicle prototypes whose lane mask is exactly 2 the mask 3, and then rebuilds the
    /// pathability query mask of every proto whose mask is 3.
    /// </summary>
    public static void PatchVehicleLaneMasks(ProtosDb protosDb)
    {
        int mode = BridgeVehicleScaler.GetBridgeMode();
        bool truss = BridgeVehicleScaler.IsTrussEnabled();
        bool cable = BridgeVehicleScaler.IsCableEnabled();

        // Nothing changes when bridge mode is off or when both truss and cable-stayed bridges are
        // disabled.
        if (mode == 0 || (!truss && !cable))
            return;

        try
        {
            FieldInfo pathParamsField = typeof(DrivingEntityProto).GetField("PathFindingParams", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pathParamsField == null)
            {
                // If no field has that name, the first field whose type name contains
                // VehiclePathFindingParams is used.
                foreach (FieldInfo fi in typeof(DrivingEntityProto).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (fi.FieldType.Name.Contains("VehiclePathFindingParams"))
                    {
                        pathParamsField = fi;
                        break;
                    }
                }
            }
            if (pathParamsField == null)
                return;

            FieldInfo maskField = pathParamsField.FieldType.GetField("RoadLaneTypeMask", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo clearanceField = pathParamsField.FieldType.GetField("MinSizeClearance", BindingFlags.Instance | BindingFlags.Public);
            if (maskField == null || clearanceField == null)
                return;

            // These tanker ids get the new lane mask but keep their existing MinSizeClearance.
            var excludedVehicleIds = new HashSet<string>
            {
                "TruckHeavyTanker","TruckHeavyTankerH","TruckHeavyTankerS"
            };

            foreach (DrivingEntityProto d in protosDb.All<DrivingEntityProto>())
            {
                // If the params type is a struct, GetValue returns a boxed copy; SetValue then
                // edits that box, and writing it back into d below is what changes the proto.
                object pathParams = pathParamsField.GetValue(d);
                if (pathParams == null)
                    continue;

                byte currentMask = Convert.ToByte(maskField.GetValue(pathParams));
                // Only a mask of exactly 2 is widened; masks that already have other bits are left
                // alone.
                if (currentMask != 2)
                    continue;

                maskField.SetValue(pathParams, (byte)3);
                if (!excludedVehicleIds.Contains(d.Id.ToString()))
                {
                    clearanceField.SetValue(pathParams, 3.Tiles());
                }
                pathParamsField.SetValue(d, pathParams);
            }

            FieldInfo maskStructField = pathParamsField.FieldType.GetField(
                "<PathabilityQueryMask>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            var createMaskMethod = Type.GetType("Mafi.Core.PathFinding.ClearancePathabilityProvider, Mafi.Core")?
                .GetMethod("CreatePathabilityQueryMask",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // When either lookup fails, the first pass's mask and clearance changes stay in place
            // but no query mask is rebuilt.
            if (maskStructField == null)
                return;
            if (createMaskMethod == null)
                return;

            // The second pass matches every proto with mask 3, including those that already had it
            // before the first pass, so their query masks are rebuilt from current values too.
            foreach (DrivingEntityProto d in protosDb.All<DrivingEntityProto>())
            {
                object pathParams = pathParamsField.GetValue(d);
                if (pathParams == null)
                    continue;

                byte mask = Convert.ToByte(maskField.GetValue(pathParams));
                if (mask != 3)
                    continue;

                object clearance = pathParamsField.FieldType.GetField(
                    "MinSizeClearance", BindingFlags.Instance | BindingFlags.Public).GetValue(pathParams);
                object steepness = pathParamsField.FieldType.GetField(
                    "SteepnessPathability", BindingFlags.Instance | BindingFlags.Public).GetValue(pathParams);
                object heightClr = pathParamsField.FieldType.GetField(
                    "HeightClearancePathability", BindingFlags.Instance | BindingFlags.Public).GetValue(pathParams);
                object ocean = pathParamsField.FieldType.GetField(
                    "OceanPathability", BindingFlags.Instance | BindingFlags.Public).GetValue(pathParams);

                // The query mask is rebuilt from clearance, steepness, height clearance and ocean
                // pathability, so a MinSizeClearance changed in the first pass takes effect here.
                object newMask = createMaskMethod.Invoke(null, new[] { clearance, steepness, heightClr, ocean });
                maskStructField.SetValue(pathParams, newMask);
                pathParamsField.SetValue(d, pathParams);
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged; protos updated before the exception keep their new
            // values.
            Log.Warning("[GP++] bridge vehicle lane masks not fully applied: " + ex.Message);
        }
    }
}
