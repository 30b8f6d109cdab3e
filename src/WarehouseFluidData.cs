/*
 * Registers a fluid storage building prototype through the game's storage builder. RegisterData
 * looks up the storage subcategory and the pipe port's layout character. It then sets cost,
 * capacity, power, layout, model, fluid indicator graphics, icon and product filter, and
 * BuildAsFluidAndAdd adds the prototype. WarehouseFluidVisualPatch matches entities against the
 * public ID to attach the blue tinter. Any exception is caught and logged as a warning, and the
 * game then runs without this building.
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

public class WarehouseFluidData : IModData
{
    /// <summary>
    /// Used both to register the prototype and, in WarehouseFluidVisualPatch, to recognise its
    /// entities, so the two always agree.
    /// </summary>
    public static readonly StaticEntityProto.ID WarehouseFluidId = new StaticEntityProto.ID("WarehouseFluidV1");

    public void RegisterData(ProtoRegistrator registrator)
    {
        try
        {
            ProtosDb db = registrator.PrototypesDb;
            Proto.ID categoryId = BuildingCategoryHelper.GetSubCategory(registrator, BuildingCategoryHelper.StorageSubId);

            // GetOrThrow throws if the pipe shape is not registered; the catch below turns that
            // into a warning and no prototype is added. The character is interpolated into the
            // port rows of the layout.
            char pipeChar = db.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.Pipe).LayoutChar;

            // The cost reads inside out: Costs.Build, then 100 each of CP, CP2 and CP3, then 150
            // each of Electronics and Electronics2, at priority 4. The layout is ten rows of ten
            // [8] tiles. Rows two, four, seven and nine carry a pipe port at each end, eight ports
            // named A to H. The filter admits only storable products with zero radioactivity.
            registrator.StorageProtoBuilder
                .Start(ModTranslation.Get("Warehouse Fluid"), WarehouseFluidId)
                    .Description(ModTranslation.Get(
                        "Stores up to 4 different fluids or gases in one building — 8,000 capacity per slot.\n\n" +
                        "Each pipe port can be filtered to a specific fluid, so different fluids enter and leave " +
                        "on different sides without extra balancers.\n\n" +
                        "Use it as a central buffer for mixed fluid output, or to replace 4 separate vanilla " +
                        "fluid tanks where space is tight."),
                        "short description")
                    .SetCost(EntityCostsBuilderExtensions.Electronics2(
                        EntityCostsBuilderExtensions.Electronics(
                            EntityCostsBuilderExtensions.CP3(EntityCostsBuilderExtensions.CP2(EntityCostsBuilderExtensions.CP(Costs.Build, 100), 100), 100), 150), 150).Priority(4))
                    .SetCategories(categoryId)
                    .SetCapacity(8000)
                    .SetNoTransferLimit()
                    .SetPowerConsumedForProductsExchange(ElectricityExtensions.Kw(360))
                    .SetLayout(
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        $"A{pipeChar}>[8][8][8][8][8][8][8][8][8][8]>{pipeChar}B",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        $"C{pipeChar}>[8][8][8][8][8][8][8][8][8][8]>{pipeChar}D",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        $"E{pipeChar}>[8][8][8][8][8][8][8][8][8][8]>{pipeChar}F",
                        "   [8][8][8][8][8][8][8][8][8][8]   ",
                        $"G{pipeChar}>[8][8][8][8][8][8][8][8][8][8]>{pipeChar}H",
                        "   [8][8][8][8][8][8][8][8][8][8]   ")
                    .SetPrefabPath("Assets/Base/Buildings/Storages/UnitT4.prefab")
                    .SetFluidIndicatorGfxParams("lvl3_8ppm_LOD0/icon_8ppm_LOD0", "lvl3_8ppm_LOD0/liquid_8ppm_LOD0", new FluidIndicatorGfxParams(1.0f, 2.6f, 2.0f))
                    .SetCustomIconPath("GameplayPP/Icons/WarehouseFluid.png")
                    .SetProductsFilter(p => p.IsStorable && p.Radioactivity == 0)
                .BuildAsFluidAndAdd();
        }
        catch (Exception ex)
        {
            // Never crash the game; the warning tells why the building is missing.
            Log.Warning("[GP++] WarehouseFluidV1 registration failed: " + ex.Message);
        }
    }
}
