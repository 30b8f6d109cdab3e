using HarmonyLib;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;

namespace GameplayPP
{
    /// <summary>Heavy Tanker 3D model override: puts the model of Assets/HeavyTanker.glb on the views of both variants.</summary>
    public static class HeavyTankerVisualPatch
    {
        public static void Apply(Harmony harmony)
        {
            HeavyHaulerVisualPatch.PatchCreate(harmony, "Mafi.Unity.Vehicles.TruckMbFactory, Mafi.Unity", typeof(HeavyTankerVisualPatch), "Gameplay++ Heavy Tanker model");
        }

        public static void Create_Postfix(Truck entity, EntityMb __result)
        {
            if (entity.Prototype.Id != HeavyTankerData.HeavyTankerId && entity.Prototype.Id != HeavyTankerData.HeavyTankerHydrogenId)
                return;
            HeavyHaulerVisualPatch.PutModel(__result, "HeavyTanker.glb");
        }
    }
}
