using System.Collections.Generic;
using HarmonyLib;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Terex truck 3D model override: puts the model of Assets/TerexTruck.glb on the views of both
    /// variants, and keeps each Terex view by its entity id for TerexScalerHealer.
    /// </summary>
    public static class TerexTruckVisualPatch
    {
        /// <summary>Views of the Terex trucks by entity id; destroyed views are dropped by TerexScalerHealer.</summary>
        public static readonly Dictionary<int, GameObject> Views = new Dictionary<int, GameObject>();

        public static void Apply(Harmony harmony)
        {
            HeavyHaulerVisualPatch.PatchCreate(harmony, "Mafi.Unity.Vehicles.TruckMbFactory, Mafi.Unity", typeof(TerexTruckVisualPatch), "Gameplay++ Terex truck model");
        }

        public static void Create_Postfix(Truck entity, EntityMb __result)
        {
            if (entity.Prototype.Id != TerexTruckData.TerexId && entity.Prototype.Id != TerexTruckData.TerexHydrogenId)
                return;
            HeavyHaulerVisualPatch.PutModel(__result, "TerexTruck.glb");
            if (__result != null) Views[entity.Id.Value] = __result.gameObject;
        }
    }
}
