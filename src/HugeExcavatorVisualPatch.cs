/*
 * Hooks the excavator view factory through HeavyHaulerVisualPatch.PatchCreate, whose postfix swaps
 * the model on Huge Excavator views only, with the loading and placing done by the shared helpers.
 */
using HarmonyLib;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Unity.Entities;

namespace GameplayPP
{
    /// <summary>Huge Excavator 3D model override: puts the model of Assets/HugeExcavator.glb on the views of both variants.</summary>
    public static class HugeExcavatorVisualPatch
    {
        public static void Apply(Harmony harmony)
        {
            HeavyHaulerVisualPatch.PatchCreate(harmony, "Mafi.Unity.Vehicles.ExcavatorMbFactory, Mafi.Unity", typeof(HugeExcavatorVisualPatch), "Gameplay++ Huge Excavator model");
        }

        public static void Create_Postfix(Excavator entity, EntityMb __result)
        {
            // Every excavator view passes through this postfix, so any other proto returns here
            // and keeps its vanilla model.
            if (entity.Prototype.Id != HugeExcavatorData.HugeExcavatorId && entity.Prototype.Id != HugeExcavatorData.HugeExcavatorHydrogenId)
                return;
            // PutModel skips a view that already has the override child, so a repeated call adds
            // no second copy.
            HeavyHaulerVisualPatch.PutModel(__result, "HugeExcavator.glb");
        }
    }
}
