/*
 * Registers twelve molten-metal lift prototypes, one for each nonzero height difference from -6 to
 * 6, so molten channels can change level. RegisterData first works out one shared throughput from
 * the game's existing molten transports and products. It also gathers toolbar entries from two
 * categories and builds one shared name and description. A loop then derives cost, layout, power,
 * prefab and icon from each height and adds a LiftProto to the prototype database. Every lift gets
 * the same combine-under parameter, and SetPortChar writes the port-shape character into the
 * layout pattern.
 */
namespace GameplayPP;

using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Gfx;
using Mafi.Core.Products;
using static Mafi.Core.Prototypes.Proto;

/// <summary>
/// Mod data hook that adds the molten lifts through the registrator passed to RegisterData.
/// </summary>
public class MoltenLiftData : IModData
{
    public void RegisterData(ProtoRegistrator registrator)
    {
        var protosDb = registrator.PrototypesDb;

        // Look up the molten-channel port shape.
        var portShape = protosDb.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.MoltenMetalChannel);

        // Derive max throughput from the game's transports.
        var transportProtos = protosDb.Filter<TransportProto>(
            tp => tp.PortsShape == portShape).ToList();
        // Products are matched by the product type the molten port shape allows, so the throughput
        // below only looks at products these ports can carry.
        var productProtos = protosDb.Filter<ProductProto>(
            p => p.Type.Equals(portShape.AllowedProductType)).ToList();

        // Starts at zero and keeps the largest per-tick throughput over every transport and
        // product pair, so all lifts share the rate of the fastest pair found.
        PartialQuantity maxThroughput = PartialQuantity.Zero;
        // Both lists must be nonempty, because with either one empty the nested loop would never
        // run and the throughput would stay at zero.
        if (transportProtos.Any() && productProtos.Any())
        {
            foreach (var tp in transportProtos)
                foreach (var p in productProtos)
                    maxThroughput = maxThroughput.Max(tp.GetMaxThroughputPerTickFor(p));
        }
        else
        {
            // Fallback when no matching transport or product exists.
            maxThroughput = PartialQuantity.One;
        }

        // Category: reuse the vanilla Transports subcategory.
        var subCategory = BuildingCategoryHelper.GetSubCategory(
            registrator, BuildingCategoryHelper.TransportSubId);

        // Drop our toolbar entries into the vanilla molten transports toolbar category.
        var mainCategory = registrator.GetCategoriesProtos(Ids.ToolbarCategories.Transports_Molten);
        // Entries from the molten transports category come first, then the transport subcategory
        // entries; duplicates are not removed.
        var subCategoryEntry = registrator.GetCategoriesProtos(subCategory);

        var toolbarEntries = new Lyst<ToolbarEntryData>();
        foreach (var entry in mainCategory) toolbarEntries.Add(entry);
        foreach (var entry in subCategoryEntry) toolbarEntries.Add(entry);
        var toolbarCategories = toolbarEntries.ToImmutableArray();

        // One string set is shared by all twelve lifts, and it is keyed with the height-0 lift ID
        // even though no height-0 lift is built.
        var protoStr = CreateStr(
            IdsCore.Transports.GetLiftIdFor(portShape.Id, 0),
            ModTranslation.Get("Molten lift"),
            ModTranslation.Get(
                "Vanilla molten channels can only run along the ground. The Molten Lift " +
                "removes that restriction — once placed, elevated molten channels can " +
                "connect to it, letting you route molten over buildings, across roads, or " +
                "up to higher factory levels."),
            null);

        // Null until the first lift proto exists; it is set once and then reused for every later
        // lift.
        CombineUnderProtoParam? combineUnderParam = null;

        // Lift prefabs by height difference.
        string[] liftPrefabs =
        {
            "Assets/Base/Transports/Lifts/LiftProduct-2.prefab",
            "Assets/Base/Transports/Lifts/LiftProduct-3.prefab",
            "Assets/Base/Transports/Lifts/LiftProduct-4.prefab",
            "Assets/Base/Transports/Lifts/LiftProduct-5.prefab",
            "Assets/Base/Transports/Lifts/LiftProduct-6.prefab",
            "Assets/Base/Transports/Lifts/LiftProduct-7.prefab",
        };

        // Twelve iterations: six negative heights and six positive ones.
        for (int i = -6; i <= 6; i++)
        {
            if (i == 0) continue;
            // abs drives the cost, power, layout length, the height of 'X' and the prefab choice.
            int abs = i >= 0 ? i : -i;

            var entityId = IdsCore.Transports.GetLiftIdFor(portShape.Id, i);

            // Only the +1 lift carries toolbar entries; the other eleven get an empty list.
            var toolbarCats = i == 1
                ? toolbarCategories
                : ImmutableArray<ToolbarEntryData>.Empty;

            var costs = Costs.Build
                .CP2(30)
                .CP3(30)
                .Product(30, Ids.Products.Rubber)
                .MapToEntityCosts(registrator);

            var increaseWhenBuildingHigher = Costs.Build
                .CP2(10)
                .CP3(10)
                .MapToEntityCosts(registrator);

            // Base cost plus abs times the increment: abs 4 adds 40 CP2 and 40 CP3 to the base 30
            // CP2, 30 CP3 and 30 rubber. Priority, workers and maintenance come unchanged from the
            // base costs.
            var costWithSlopeExtra = new EntityCosts(
                costs.BaseConstructionCost + increaseWhenBuildingHigher.BaseConstructionCost.Mul(abs),
                costs.DefaultPriority,
                costs.Workers,
                costs.Maintenance);

            // i is never 0 here, so negative lifts use '<' and positive ones '>'. For example, i =
            // -3 gives "A?<|5||5|<?X" and i = 3 gives "A?>|5||5|>?X".
            var fPattern = i <= 0
                ? $"A?<|{abs + 2}||{abs + 2}|<?X"
                : $"A?>|{abs + 2}||{abs + 2}|>?X";

            // Both '?' positions become the molten port shape's layout char.
            var layoutStr = SetPortChar(portShape.LayoutChar, new[] { fPattern });

            var charHeights = new Lyst<KeyValuePair<char, int>>();
            // 'X' gets height abs + 1, e.g. 4 for a lift of -3 or +3.
            charHeights.Add(Make.Kvp('X', abs + 1));

            // The layout allows heights from 0 up to one below the maximum pillar height. The
            // custom "|0|" token yields a tile spec that uses the given height and the
            // FastDiffHeight constraint.
            var layout = registrator.LayoutParser.ParseLayoutOrThrow(
                new EntityLayoutParams(
                    null,
                    new CustomLayoutToken[]
                    {
                        new CustomLayoutToken(
                            "|0|",
                            (p, ht) => new LayoutTokenSpec(
                                0, ht,
                                LayoutTileConstraint.None | LayoutTileConstraint.FastDiffHeight,
                                null, 0, 0)),
                    },
                    false,
                    null,
                    null,
                    null,
                    null,
                    null,
                    new ThicknessIRange(
                        0, TransportPillarProto.MAX_PILLAR_HEIGHT.Value - 1),
                    Option<IEnumerable<KeyValuePair<char, int>>>.Some(charHeights),
                    false,
                    null,
                    null),
                layoutStr);

            // e.g. abs 3 gives 2 + 6 = 8 kW; the range runs from 4 kW at height 1 to 14 kW at
            // height 6.
            var power = 2.Kw() + 2.Kw() * abs;

            var animParams = ImmutableArray.Create<AnimationParams>(
                new LoopAnimationParams(Percent.Hundred, false, null));

            // abs 1 to 6 maps to indexes 0 to 5, that is LiftProduct-2 through LiftProduct-7, so
            // the array must hold exactly six paths.
            var prefabPath = liftPrefabs[abs - 1];

            // Negative lifts get "arrow-out" and positive lifts "arrow-in".
            var iconRotation = i <= 0 ? "arrow-out" : "arrow-in";

            // The height difference i goes in as a ThicknessTilesI, and each proto also gets the
            // large toolbar icon size.
            var proto = protosDb.Add<Proto>(
                new LiftProto(
                    entityId,
                    protoStr,
                    layout,
                    costWithSlopeExtra,
                    power,
                    portShape,
                    animParams,
                    new ThicknessTilesI(i),
                    new ThicknessTilesI(-6),
                    maxThroughput,
                    new LiftProto.Gfx(
                        prefabPath,
                        "arrow-out",
                        "arrow-in",
                        default,
                        Option<string>.Some(
                            "Assets/Unity/Generated/Icons/LayoutEntity/LiftIoPortShape_FlatConveyor_3.png"),
                        ColorRgba.White,
                        true,
                        null,
                        toolbarCats,
                        false,
                        false,
                        null,
                        null,
                        ImmutableArray.Create(iconRotation),
                        5,
                        false))
                .AddParam(ToolbarIconSizeParam.LARGE));

            // Combine all lifts under the first one.
            combineUnderParam ??= new CombineUnderProtoParam(proto);
            // The first lift built (i = -6) also receives the parameter that points to itself.
            proto.AddParam(combineUnderParam);
        }
    }

    /// <summary>
    /// Every '?' in each row is replaced in place, so the caller's array is changed and the same
    /// instance is returned.
    /// </summary>
    private static string[] SetPortChar(char portChar, params string[] layout)
    {
        for (int i = 0; i < layout.Length; i++)
            layout[i] = layout[i].Replace('?', portChar);
        return layout;
    }
}
