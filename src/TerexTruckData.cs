namespace GameplayPP;

using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Research;
using Mafi.Localization;
using Mafi.Unity.Entities.Dynamic;

internal class TerexTruckData : IModData {
    /// <summary>
    /// Diesel truck. The hydrogen version below needs a different string because each version is a
    /// separate proto.
    /// </summary>
    public static readonly DynamicEntityProto.ID TerexId = new DynamicEntityProto.ID("TruckTerex");
    public static readonly DynamicEntityProto.ID TerexHydrogenId = new DynamicEntityProto.ID("TruckTerexH");
    public static readonly ResearchNodeProto.ID TerexResearchId = new ResearchNodeProto.ID("GameplayPP_Terex");
    /// <summary>
    /// One group shared by both truck versions.
    /// </summary>
    public static readonly Proto.ID TerexGroupId = new Proto.ID("GameplayPP_TerexGroup");
}
