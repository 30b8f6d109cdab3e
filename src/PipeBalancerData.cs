using System.Collections.Generic;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Mods;
using Mafi.Core.Research;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Registers the 4-way and 8-way pipe balancers (zippers with pipe ports) and the research node
    /// that unlocks them, and keeps the view of each built 8-way balancer for its inspector.
    /// </summary>
    public class PipeBalancerData : IModData
    {
        public static readonly StaticEntityProto.ID PipeBalancer4WayId = new StaticEntityProto.ID("PipeBalancer4Way");
        public static readonly StaticEntityProto.ID PipeBalancer8WayId = new StaticEntityProto.ID("PipeBalancer8Way");
        public static readonly ResearchNodeProto.ID PipeBalancerResearchId = new ResearchNodeProto.ID("GameplayPP_PipeBalancer");

        /// <summary>
        /// The view of each 8-way balancer by entity id, filled as the views are made.
        /// PipeBalancerInspectorPatch fits the inspector camera to it.
        /// </summary>
        public static readonly Dictionary<int, GameObject> LargeBalancerGos = new Dictionary<int, GameObject>();

        public void RegisterData(ProtoRegistrator registrator)
        {
            string description = ModTranslation.Get("Splits and merges pipe flows between its ports.");
            PipeSorterData.RegisterPipeZipper(registrator, PipeBalancer4WayId, ModTranslation.Get("Pipe Balancer (4-way)"), description,
                BuildingIconPatch.PipeBalancer4WayIconPath,
                "   B@+   ",
                "A@+[1]+@C",
                "   D@+   ");
            PipeSorterData.RegisterPipeZipper(registrator, PipeBalancer8WayId, ModTranslation.Get("Pipe Balancer (8-way)"), description,
                BuildingIconPatch.PipeBalancer8WayIconPath,
                "   A@+B@+   ",
                "H@+[1][1]+@C",
                "G@+[1][1]+@D",
                "   F@+E@+   ");

            PipeSorterData.RegisterResearch(registrator, PipeBalancerResearchId, ModTranslation.Get("Pipe Balancer"), description,
                new Vector2i(116, -9), PipeSorterData.PipeSorterResearchId, PipeBalancer4WayId, PipeBalancer8WayId);
        }

        /// <summary>
        /// Records the view of each 8-way balancer as the zipper view factory makes it. If the
        /// factory is missing, LargeBalancerGos stays empty and the inspector keeps its vanilla framing.
        /// </summary>
        public static void ApplyPatches(Harmony harmony) =>
            PipeSorterData.PatchViewFactory(harmony, "Mafi.Unity.Entities.Static.ZipperMbFactory", typeof(PipeBalancerData), nameof(ZipperCreatePostfix));

        static void ZipperCreatePostfix(Zipper entity, Component __result)
        {
            if (entity == null || __result == null || entity.Prototype.Id.Value != PipeBalancer8WayId.Value) return;
            LargeBalancerGos[entity.Id.Value] = __result.gameObject;
        }
    }
}
