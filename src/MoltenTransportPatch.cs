/*
 * Widens the product filters of truck prototypes that carry a tank attachment so molten products
 * are also accepted. For each truck, every tank attachment's EligibleProductsFilter is wrapped to
 * also pass MoltenProductProto. If the truck has a tank, its private products filter is wrapped
 * the same way, and the set behind AllowedProducts is rebuilt by running the new filter over all
 * product prototypes.
 */
using System;
using System.Linq;
using System.Reflection;
using Mafi.Collections;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity;

namespace GameplayPP;

public static class MoltenTransportPatch
{
    public static void Patch(ProtosDb protosDb)
    {
        try
        {
            FieldInfo eligibleFilterField = typeof(AttachmentProto).GetField("EligibleProductsFilter", BindingFlags.Instance | BindingFlags.Public);
            FieldInfo truckProductsFilter = typeof(TruckProto).GetField("m_productsFilter", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo truckProductsBacking = typeof(TruckProto).GetField("<AllowedProducts>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);

            // Without the attachment field nothing is patched; the two truck fields are checked
            // separately further down.
            if (eligibleFilterField == null)
            {
                return;
            }

            // Snapshot of every product, reused to rebuild each truck's allowed set.
            ProductProto[] allProducts = protosDb.All<ProductProto>().ToArray();

            foreach (TruckProto truck in protosDb.All<TruckProto>())
            {
                bool hasTank = false;
                foreach (AttachmentProto attachment in truck.Attachments)
                {
                    if (attachment is not TankAttachmentProto)
                    {
                        continue;
                    }

                    hasTank = true;
                    Predicate<ProductProto> orig = attachment.EligibleProductsFilter;
                    // Attachments with no filter are left as they are.
                    if (orig != null)
                    {
                        // Each lambda captures its own attachment's original filter.
                        Predicate<ProductProto> withMolten = p => orig(p) || p is MoltenProductProto;
                        eligibleFilterField.SetValue(attachment, withMolten);
                    }
                }

                if (!hasTank || truckProductsFilter == null)
                {
                    continue;
                }

                // Skips trucks whose filter is not a Func of this shape.
                if (truckProductsFilter.GetValue(truck) is not Func<ProductProto, bool> origFilter)
                {
                    continue;
                }

                Func<ProductProto, bool> newFilter = p => origFilter(p) || p is MoltenProductProto;
                truckProductsFilter.SetValue(truck, newFilter);

                // The allowed set is stored apart from the filter, so it is recomputed to match
                // the widened filter.
                if (truckProductsBacking != null)
                {
                    Set<ProductProto> rebuilt = new Set<ProductProto>();
                    foreach (ProductProto pp in allProducts)
                    {
                        if (newFilter(pp))
                        {
                            rebuilt.Add(pp);
                        }
                    }
                    truckProductsBacking.SetValue(truck, rebuilt);
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
