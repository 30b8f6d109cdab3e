using HarmonyLib;
using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Mods;
using Mafi.Core.Research;

namespace GameplayPP
{
    /// <summary>
    /// Registers the Gas/Liquid Sorter (a zipper with pipe ports: input A, outputs X and Y) and the
    /// research node that unlocks it.
    /// </summary>
    public class GasLiquidSorterData : IModData
    {
        public static readonly StaticEntityProto.ID GasLiquidSorterId = new StaticEntityProto.ID("GasLiquidSorter");
        public static readonly ResearchNodeProto.ID GasLiquidSorterResearchId = new ResearchNodeProto.ID("GameplayPP_GasLiquidSorter");

        public void RegisterData(ProtoRegistrator registrator)
        {
            string description = ModTranslation.Get("Separates gases from liquids arriving through one pipe.");
            PipeSorterData.RegisterPipeZipper(registrator, GasLiquidSorterId, ModTranslation.Get("Gas/Liquid Sorter"), description,
                BuildingIconPatch.GasLiquidSorterIconPath,
                "A@>[2]>@X",
                "   [2]>@Y");

            PipeSorterData.RegisterResearch(registrator, GasLiquidSorterResearchId, ModTranslation.Get("Gas/Liquid Sorter"), description,
                new Vector2i(116, -11), PipeSorterData.PipeSorterResearchId, GasLiquidSorterId);
        }

        /// <summary>
        /// Called with the mod's other patches. Nothing in the mod names a method this sorter
        /// patches, so it patches none; its icon comes from BuildingIconPatch.
        /// </summary>
        public static void ApplyPatches(Harmony harmony) { }
    }
}
