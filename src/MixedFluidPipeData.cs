/*
 * Registers a Mixed Fluid Pipe transport and a research node that unlocks it, both built from the
 * game's tier-4 pipe. RegisterData reads the T4 pipe prototype and keeps it for GetT4IconPath. It
 * derives the new pipe's graphics, port shape, speed and other stats from T4, while giving it its
 * own build cost, doubled maintenance, toolbar entry and icon. TryReadConstructionDur copies T4's
 * construction time when a matching field is found. Any exception, including a missing prototype,
 * is swallowed, so a failure leaves in place whatever was added before it.
 */
using Mafi;
using Mafi.Base;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Economy;
using Mafi.Core.Maintenance;
using Mafi.Core.Mods;

namespace GameplayPP
{
    public class MixedFluidPipeData : IModData
    {
        public static readonly Mafi.Core.Entities.Static.StaticEntityProto.ID MixedFluidPipeId =
            new Mafi.Core.Entities.Static.StaticEntityProto.ID("MixedFluidPipe");

        public const string IconKey = "GameplayPP/MixedFluidPipe_icon";

        /// <summary>
        /// Set before any other lookup in RegisterData, so it stays valid even if a later step
        /// throws.
        /// </summary>
        static Mafi.Core.Factory.Transports.TransportProto s_t4Proto;

        // Icon path of the T4 pipe, available once RegisterData has run.
        public static string GetT4IconPath()
        {
            // Returns null before RegisterData has stored T4, or when T4 has no graphics.
            return s_t4Proto?.Graphics?.IconPath;
        }

        public void RegisterData(ProtoRegistrator registrator)
        {
            try
            {
                var db = registrator.PrototypesDb;
                var t4 = db.GetOrThrow<Mafi.Core.Factory.Transports.TransportProto>(
                    Mafi.Base.Ids.Transports.PipeT4);
                s_t4Proto = t4;
                var ioPortProto = db.GetOrThrow<Mafi.Core.Ports.Io.IoPortShapeProto>(
                    Mafi.Base.Ids.IoPortShapes.Pipe);
                var cpProto = db.GetOrThrow<Mafi.Core.Products.ProductProto>(
                    Mafi.Base.Ids.Products.ConstructionParts3);
                var steelProto = db.GetOrThrow<Mafi.Core.Products.ProductProto>(
                    Mafi.Base.Ids.Products.Steel);
                // The build cost is a fixed 40 ConstructionParts3 plus 80 Steel and is not taken
                // from T4.
                var mixedCosts = new AssetValue(ImmutableArray.Create(
                    new Mafi.Core.ProductQuantity(cpProto, new Mafi.Quantity(40)),
                    new Mafi.Core.ProductQuantity(steelProto, new Mafi.Quantity(80))));
                var maint = t4.Costs.Maintenance;
                // Maintenance uses T4's product at twice its monthly amount: if T4 needs 3 per
                // month, this pipe needs 6.
                var maintCosts = new MaintenanceCosts(maint.Product,
                    maint.MaintenancePerMonth * 2,
                    default(Mafi.Duration),
                    default(Mafi.Percent));
                var mixedEntityCosts = new Mafi.Core.Prototypes.EntityCosts(
                    mixedCosts, t4.Costs.DefaultPriority, 0, maintCosts);
                // The toolbar entry goes into the transport subcategory that
                // BuildingCategoryHelper resolves for this registrator.
                var transportSubId = BuildingCategoryHelper.GetSubCategory(
                    registrator, BuildingCategoryHelper.TransportSubId);
                var toolbarData = ImmutableArray.Create(
                    new Mafi.Core.Entities.Static.Layout.ToolbarEntryData(
                        db.GetOrThrow<Mafi.Core.Entities.Static.Layout.ToolbarCategoryProto>(transportSubId),
                        false,
                        default(int?)));
                // Copy T4's graphics and set our icon.
                Mafi.Core.Factory.Transports.TransportProto.Gfx sourceGfx = t4.Graphics;
                // Every value is copied from T4 except the icon, which points at IconKey, and the
                // toolbar entries, which place the pipe in that subcategory.
                var mixedGfx = new Mafi.Core.Factory.Transports.TransportProto.Gfx(
                    sourceGfx.CrossSectionLods,
                    sourceGfx.RenderProducts,
                    sourceGfx.MaterialPath,
                    sourceGfx.TransportUvLength,
                    sourceGfx.RenderTransportedProducts,
                    sourceGfx.SoundOnBuildPrefabPath,
                    sourceGfx.FlowIndicator,
                    sourceGfx.VerticalConnectorPrefabPath,
                    sourceGfx.PillarAttachments,
                    sourceGfx.UvShiftY,
                    sourceGfx.InstancedRenderingData,
                    sourceGfx.CrossSectionRadius,
                    sourceGfx.CrossSectionScale,
                    sourceGfx.UsePerProductColoring,
                    Mafi.Option.Some(IconKey),
                    sourceGfx.UseInstancedRendering,
                    sourceGfx.MaxRenderedLod,
                    new System.Nullable<ImmutableArray<Mafi.Core.Entities.Static.Layout.ToolbarEntryData>>(
                        toolbarData),
                    true);

                // Read T4's ConstructionDuration via reflection (AlwaysConnectableTransportProto base may have it)
                Mafi.Duration constructionDur = Mafi.DurationExtensions.Seconds(2);
                // If no suitable field is found or reflection fails, the 2-second default stays.
                TryReadConstructionDur(t4, ref constructionDur);

                // The new transport reuses T4's pipe port shape, so two transports now share one
                // IoPortShapeProto. The Dict.Add prefix in MixedFluidPipeBlueprintPatch skips the
                // later one instead of letting it throw.
                db.Add(new Mafi.Core.Factory.Transports.TransportProto(
                    MixedFluidPipeId,
                    Mafi.Core.Prototypes.Proto.CreateStr(
                        MixedFluidPipeId,
                        ModTranslation.Get("Mixed Fluid Pipe"),
                        ModTranslation.Get("Transports multiple fluid types simultaneously. Use with a Pipe Sorter at the destination to separate them.\n\n<color=yellow>IMPORTANT: Always place a Pipe Connector right before the receiving machine. The connector acts as a small buffer that keeps fluid flowing steadily — without it, the long pipe will drain and refill in cycles whenever the machine pulls inputs.</color>")),
                    t4.SurfaceRelativeHeight,
                    t4.MaxQuantityPerTransportedProduct,
                    Mafi.RelTile1fExtensions.Tiles(2.4),
                    t4.SpeedPerTick,
                    new Mafi.RelTile1i(0),
                    true,
                    true,
                    t4.TileSurfaceWhenOnGround,
                    t4.MaxPillarSupportRadius,
                    ioPortProto,
                    Mafi.Electricity.Zero,
                    t4.CornersSharpnessPercent,
                    true,
                    true,
                    mixedEntityCosts,
                    constructionDur,
                    mixedGfx), false);

                // The pipe is already in the database at this point, so if either parent lookup
                // throws, the pipe remains but no research node unlocks it.
                var researchT3 = db.GetOrThrow<Mafi.Core.Research.ResearchNodeProto>(
                    Mafi.Base.Ids.Research.ConveyorBeltsT3);
                // PipeSorterData's research node must already be registered when this runs, or
                // GetOrThrow throws.
                var sorterResearch = db.GetOrThrow<Mafi.Core.Research.ResearchNodeProto>(
                    PipeSorterData.PipeSorterResearchId);
                var mixedResearchBuilder = registrator.ResearchNodeProtoBuilder
                    .Start(
                        ModTranslation.Get("Mixed Fluid Pipe"),
                        MixedFluidPipeResearchId,
                        30,
                        "title of a research node in the research tree")
                    .Description(
                        ModTranslation.Get("Transports multiple fluid types simultaneously. Use with a Pipe Sorter at the destination to separate them.\n\n<color=yellow>IMPORTANT: Always place a Pipe Connector right before the receiving machine. The connector acts as a small buffer that keeps fluid flowing steadily — without it, the long pipe will drain and refill in cycles whenever the machine pulls inputs.</color>"),
                        "research node description")
                    .SetGridPosition(new Mafi.Vector2i(116, 0))
                    .AddParents(researchT3, sorterResearch)
                    .AddTransportToUnlock(MixedFluidPipeId);
                // Assigning GridPosition on the built node replaces the (116, 0) given to the
                // builder, so the node ends at (116, -7).
                mixedResearchBuilder.BuildAndAdd().GridPosition = new Mafi.Vector2i(116, -7);
            }
            catch (System.Exception) { }
        }

        // ConstructionDuration may be a private field on AlwaysConnectableTransportProto
        static void TryReadConstructionDur(Mafi.Core.Factory.Transports.TransportProto t4, ref Mafi.Duration result)
        {
            try
            {
                var t = typeof(Mafi.Core.Factory.Transports.TransportProto);
                // Starts at TransportProto itself rather than t4's runtime type, then climbs each
                // base class, reading only the fields declared at that level.
                while (t != null && t != typeof(object))
                {
                    foreach (var f in t.GetFields(
                        System.Reflection.BindingFlags.DeclaredOnly |
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Public))
                    {
                        // The first Duration-typed field whose name contains one of these
                        // fragments wins, at the most derived level that has one. Any other
                        // Duration field with such a name would match as well.
                        if (f.FieldType == typeof(Mafi.Duration) &&
                            (f.Name.Contains("onstruction") || f.Name.Contains("Duration")
                             || f.Name.Contains("duration")))
                        {
                            result = (Mafi.Duration)f.GetValue(t4);
                            return;
                        }
                    }
                    t = t.BaseType;
                }
            }
            catch { }
        }

        /// <summary>
        /// Although declared after RegisterData, this is a static field, so it is initialized
        /// before any instance method can read it.
        /// </summary>
        public static readonly Mafi.Core.Research.ResearchNodeProto.ID MixedFluidPipeResearchId =
            new Mafi.Core.Research.ResearchNodeProto.ID("GameplayPP_MixedFluidPipe");
    }
}
