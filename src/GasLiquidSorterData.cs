using System;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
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

        /// <summary>Routes what the sorter receives; its icon comes from BuildingIconPatch.</summary>
        public static void ApplyPatches(Harmony harmony) =>
            PipeSorterData.PatchZipperReceive(harmony, typeof(GasLiquidSorterData), nameof(ReceivePrefix));

        /// <summary>
        /// Gases leave the Gas/Liquid Sorter through X and liquids through Y. A fluid whose proto
        /// type names say neither is not taken. Other zippers are left to vanilla.
        /// </summary>
        static bool ReceivePrefix(object __instance, ProductQuantity pq, ref Quantity __result)
        {
            Zipper sorter = __instance as Zipper;
            if (sorter == null || sorter.Prototype.Id.Value != GasLiquidSorterId.Value) return true;
            __result = pq.Quantity;
            char outputName = '\0';
            // Read from the proto's type names, as BridgePortHostData.IsFluid reads them.
            for (Type t = pq.Product.GetType(); t != null && outputName == '\0'; t = t.BaseType)
            {
                if (t.Name.Contains("Gas")) outputName = 'X';
                else if (t.Name.Contains("Liquid")) outputName = 'Y';
            }
            foreach (IoPort port in sorter.Ports)
            {
                if (port.Name == outputName && port.IsConnectedAsOutput)
                    __result = new IoPortData(port).SendAsMuchAs(pq);
            }
            return false;
        }
    }
}
