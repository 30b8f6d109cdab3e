/*
 * Registers a loose-material storage building prototype. It is set up like the fluid warehouse,
 * but with conveyor ports, a capacity of 4000 and pile graphics instead of a fluid indicator.
 * RegisterData fetches the storage subcategory and the loose conveyor port's layout character,
 * configures the builder and finishes with BuildAsLooseAndAdd. WarehouseLooseVisualPatch matches
 * entities against the public ID to attach the dark red tinter.
 */
using System;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;

namespace GameplayPP;

public class WarehouseLooseData : IModData
{
    public static readonly StaticEntityProto.ID WarehouseLooseId = new StaticEntityProto.ID("WarehouseLooseV1");

    public void RegisterData(ProtoRegistrator registrator)
    {
        // Every failure is swallowed with no log entry, such as GetOrThrow not finding the
        // conveyor port shape, so the building is simply missing from the game.
        try
        {
            ProtosDb db = registrator.PrototypesDb;
            Proto.ID categoryId = BuildingCategoryHelper.GetSubCategory(registrator, BuildingCategoryHelper.StorageSubId);

            // The character comes from the port prototype, so the interpolated rows below use
            // whatever the game assigns to loose conveyor ports. Rows two, four, seven and nine
            // get one such port at each end, named A to H.
            char looseChar = db.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.LooseMaterialConveyor).LayoutChar;

            // Costs nest inside out: Costs.Build, then 100 each of CP, CP2 and CP3, then 150 each
            // of Electronics and Electronics2, at priority 4. Only storable products with zero
            // radioactivity pass the product filter.
            registrator.StorageProtoBuilder
                .Start(ModTranslation.Get("Warehouse Loose"), WarehouseLooseId)
                    .Description(ModTranslation.Get(
                        "Stores up to 4 different loose materials in one building — 4,000 capacity per slot.\n\n" +
                        "Each I/O port can be filtered to a specific material, so different materials " +
                        "enter and leave on different sides without sorter belts.\n\n" +
                        "Use it as a central buffer for mixed loose output, or to replace 4 separate vanilla " +
                        "loose storages where space is tight."),
                        "short description")
                    .SetCost(EntityCostsBuilderExtensions.Electronics2(
                        EntityCostsBuilderExtensions.Electronics(
                            EntityCostsBuilderExtensions.CP3(EntityCostsBuilderExtensions.CP2(EntityCostsBuilderExtensions.CP(Costs.Build, 100), 100), 100), 150), 150).Priority(4))
                    .SetCategories(categoryId)
                    .SetCapacity(4000)
                    .SetNoTransferLimit()
                    .SetPowerConsumedForProductsExchange(ElectricityExtensions.Kw(360))
                    .SetLayout(
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        $"A{looseChar}>[8][8][8][8][8][8][8][8][8][8]>{looseChar}B",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        $"C{looseChar}>[8][8][8][8][8][8][8][8][8][8]>{looseChar}D",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        $"E{looseChar}>[8][8][8][8][8][8][8][8][8][8]>{looseChar}F",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        $"G{looseChar}>[8][8][8][8][8][8][8][8][8][8]>{looseChar}H",
                        "   [8][8][8][8][8][8][8][8][8][8]   ")
                    .SetPrefabPath("Assets/Base/Buildings/Storages/UnitT4.prefab")
                    .SetPileGfxParams("EMPTY", "EMPTY", default(LoosePileTextureParams))
                    .SetCustomIconPath("GameplayPP/Icons/WarehouseLoose.png")
                    .SetProductsFilter(p => p.IsStorable && p.Radioactivity == 0)
                .BuildAsLooseAndAdd();
        }
        catch (Exception)
        {
            // Swallow — never crash the game.
        }
    }
}
