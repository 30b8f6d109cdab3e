/*
 * Adds a molten-metal storage building and its research node, and widens the storage rules so that
 * building accepts molten products. RegisterData builds the storage and research prototypes. Apply
 * installs a Harmony prefix on StorageProto.IsProductSupported that forces true only for this
 * storage when given a molten product. PatchProducts marks molten products storable and, by
 * reflection, edits the registered storage's private filter and storable set; this needs
 * RegisterData to have added the storage first. Each of these methods catches exceptions and
 * returns quietly instead of throwing.
 */
namespace GameplayPP;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Research;
using static Mafi.Core.Prototypes.Proto;

public class MoltenStorageT2Data : IModData
{
    /// <summary>
    /// The prefix compares against this ID and PatchProducts looks it up, so it must stay the ID
    /// passed to the storage builder.
    /// </summary>
    public static readonly StaticEntityProto.ID MoltenStorageT2Id = new StaticEntityProto.ID("MoltenStorageT2");
    /// <summary>
    /// ID of the research node that unlocks the storage.
    /// </summary>
    public static readonly ResearchNodeProto.ID MoltenStorageResearchId = new ResearchNodeProto.ID("GameplayPP_MoltenStorageT2");

    public void RegisterData(ProtoRegistrator registrator)
    {
        // An exception stops everything after it, so if the storage fails to build, the research
        // node is not added either.
        try
        {
            var protosDb = registrator.PrototypesDb;
            var shape = protosDb.GetOrThrow<Mafi.Core.Ports.Io.IoPortShapeProto>(Ids.IoPortShapes.MoltenMetalChannel);
            // This char is placed at the four port positions in the layout rows, making them
            // molten channel ports.
            var molten = shape.LayoutChar;

            // Place under the vanilla storage sub-category.
            var subCategory = BuildingCategoryHelper.GetSubCategory(registrator, BuildingCategoryHelper.StorageSubId);

            // Fluid storage holding 500 units, moving at most 6 units per 4 ticks. The filter
            // admits only MoltenProductProto. The layout is five rows of [5] tiles with ports A
            // and B on the left and X and Y on the right.
            registrator.StorageProtoBuilder.Start(
                ModTranslation.Get("Molten Storage"),
                MoltenStorageT2Id)
                .Description(ModTranslation.Get("Holds molten metals and other high-temperature liquids that vanilla fluid tanks can't store — iron, steel, copper, aluminum, titanium, glass, and silicon. Use it as a buffer between smelters/casters when your downstream machines run at a different rate, or to stockpile molten ahead of big production runs so the line never slows down when supply spikes."), "short description")
                .SetCost(Costs.Build.CP2(30).CP3(80).Steel(95).Priority(4))
                .SetCapacity(500)
                .SetTransferLimit((Quantity: 6.Quantity(), TimeSpan: 4.Ticks()))
                .SetCategories(subCategory)
                .SetProductsFilter(p => p is MoltenProductProto)
                .SetLayout(
                    "   [5][5][5][5][5]   ",
                    $"A{molten}>[5][5][5][5][5]>{molten}X",
                    "   [5][5][5][5][5]   ",
                    $"B{molten}>[5][5][5][5][5]>{molten}Y",
                    "   [5][5][5][5][5]   ")
                .SetPrefabPath("Assets/Base/Buildings/Storages/GasT2.prefab")
                .SetFluidIndicatorGfxParams("lvl3_8ppm_LOD0/icon_8ppm_LOD0", "lvl3_8ppm_LOD0/liquid_8ppm_LOD0", new FluidIndicatorGfxParams(1f, 1.3f, 2f))
                .SetCustomIconPath("GameplayPP/Icons/MoltenStorage.png")
                .BuildAsFluidAndAdd();

            // Research node — gates on Research Lab 2.
            var researchLab2 = protosDb.GetOrThrow<ResearchNodeProto>(Ids.Research.ResearchLab2);

            // Parented to the Research Lab 2 node and unlocks the storage. The (72, 0) given to
            // the builder is overwritten by the GridPosition assignment after BuildAndAdd, so the
            // node ends up at (72, -1).
            registrator.ResearchNodeProtoBuilder.Start(
                ModTranslation.Get("Molten Storage"),
                MoltenStorageResearchId,
                10,
                "title of a research node in the research tree")
                .Description(ModTranslation.Get("Holds molten metals and other high-temperature liquids that vanilla fluid tanks can't store — iron, steel, copper, aluminum, titanium, glass, and silicon. Use it as a buffer between smelters/casters when your downstream machines run at a different rate, or to stockpile molten ahead of big production runs so the line never slows down when supply spikes."), "description of a research node")
                .SetGridPosition(new Vector2i(72, 0))
                .AddParents(researchLab2)
                .AddLayoutEntityToUnlock(MoltenStorageT2Id)
                .BuildAndAdd()
                .GridPosition = new Vector2i(72, -1);
        }
        catch (Exception)
        {
            // Silent — non-essential feature, never crash the mod.
        }
    }

    /// <summary>
    /// Patches StorageProto.IsProductSupported so MoltenStorageT2 accepts MoltenProductProto.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        try
        {
            // Only a public instance method with this name is looked up; if none is found, no
            // patch is applied.
            var method = typeof(StorageProto).GetMethod("IsProductSupported",
                BindingFlags.Instance | BindingFlags.Public);
            if (method != null)
            {
                // Harmony runs the prefix before the original method on every call.
                harmony.Patch(
                    original: method,
                    prefix: new HarmonyMethod(typeof(MoltenStorageT2Data), nameof(IsProductSupportedPrefix)));
            }
        }
        catch (Exception)
        {
            // Silent — non-essential feature.
        }
    }

    /// <summary>
    /// Harmony prefix for StorageProto.IsProductSupported. When called on MoltenStorageT2
    /// with a molten product, skip the original and return true. This keeps the original
    /// logic intact for every other storage and every other product.
    /// </summary>
    public static bool IsProductSupportedPrefix(object __instance, ProductProto product, ref bool __result)
    {
        // By Harmony convention, returning true runs the original method, while returning false
        // skips it and returns __result instead.
        try
        {
            // Anything other than a StorageProto falls through to the original method.
            if (!(__instance is StorageProto proto))
            {
                return true;
            }

            // Every other storage keeps its original answer.
            if (proto.Id != MoltenStorageT2Id)
            {
                return true;
            }

            // Non-molten products keep the original answer, even for this storage.
            if (!(product is MoltenProductProto))
            {
                return true;
            }

            // Only for MoltenStorageT2 storing molten products — bypass the original.
            __result = true;
            return false;
        }
        catch
        {
            // On any error the original method decides.
            return true;
        }
    }

    /// <summary>
    /// Marks all molten products as storable and adds them to MoltenStorageT2's
    /// product filter and storable products via reflection.
    /// </summary>
    public static void PatchProducts(ProtosDb protosDb)
    {
        try
        {
            // Cast to ProductProto so the same list can feed both the HashSet and the storable Set
            // below.
            var moltenProducts = protosDb.All<MoltenProductProto>().Cast<ProductProto>().ToList();
            // With no molten products there is nothing to change.
            if (moltenProducts.Count == 0)
            {
                return;
            }

            // 1. Flip IsStorable via reflection (no setter).
            var isStorableField = typeof(ProductProto).GetField("IsStorable",
                BindingFlags.Instance | BindingFlags.Public);
            // GetField finds fields only; if IsStorable is not a public instance field, this
            // lookup returns null and no flags change.
            if (isStorableField != null)
            {
                foreach (var product in moltenProducts)
                {
                    // Only products whose flag is currently false are written.
                    if (!product.IsStorable)
                    {
                        isStorableField.SetValue(product, true);
                    }
                }
            }

            // 2. Patch MoltenStorageT2 to include molten in its filter.
            if (!protosDb.TryGetProto<StorageProto>(MoltenStorageT2Id, out var proto))
            {
                // If the storage is not registered, the filter and set stay untouched, but the
                // IsStorable flags above have already been changed.
                return;
            }

            // 2a. Wrap the private product filter so molten products pass.
            var filterField = typeof(StorageProto).GetField("m_productsFilter",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (filterField != null)
            {
                // If the stored delegate is not a Func<ProductProto, bool>, the cast yields null
                // and the filter is left as it was.
                var originalFilter = filterField.GetValue(proto) as Func<ProductProto, bool>;
                if (originalFilter != null)
                {
                    // Snapshot of the molten products at this call; products registered later are
                    // not in it.
                    var moltenSet = new HashSet<ProductProto>(moltenProducts);
                    // The original filter runs first and membership is the fallback, so a product
                    // passes if either check accepts it.
                    Func<ProductProto, bool> combinedFilter = p => originalFilter(p) || moltenSet.Contains(p);
                    // Calling PatchProducts again wraps the already wrapped filter once more.
                    filterField.SetValue(proto, combinedFilter);
                }
            }

            // 2b. Try to mutate StorableProducts if accessible.
            var storableProductsField = typeof(StorageProto).GetField("<StorableProducts>k__BackingField",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // The StorableProducts property is reached through its backing field; if no field has
            // this name, this step is skipped.
            if (storableProductsField != null)
            {
                // If the value is not a Set<ProductProto>, nothing is added.
                var storableSet = storableProductsField.GetValue(proto) as Set<ProductProto>;
                if (storableSet != null)
                {
                    foreach (var product in moltenProducts)
                    {
                        storableSet.Add(product);
                    }
                }
            }
        }
        catch (Exception)
        {
            // Fall back silently.
        }
    }
}
