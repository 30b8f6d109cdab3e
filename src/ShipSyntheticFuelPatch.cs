/*
 * Patches every cargo ship prototype so ships gain a Synthetic Diesel fuel option, and their
 * Diesel option accepts Heavy Oil and Synthetic Diesel. One shared FuelData is built first. Each
 * ship's fuel array is then rebuilt and written back through reflection into the public
 * AvailableFuels field. If no SyntheticDiesel product is registered, nothing changes. Any
 * exception ends the patch quietly, and ships already processed stay changed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Cargo.Ships;
using Mafi.Core.Economy;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Collections.ImmutableCollections;

namespace GameplayPP
{
    /// <summary>
    /// Synthetic Diesel ship fuel.
    /// Adds Synthetic Diesel as an extra fuel option to every cargo ship, and lets the
    /// existing Diesel fuel option also accept Heavy Oil and Synthetic Diesel.
    /// </summary>
    public static class ShipSyntheticFuelPatch
    {
        public static void PatchShipFuels(ProtosDb protosDb)
        {
            try
            {
                // SyntheticDiesel is looked up by a string ID rather than an Ids constant. If it
                // is absent, the method returns before touching any ship.
                if (!protosDb.TryGetProto(new ProductProto.ID("SyntheticDiesel"), out ProductProto syntheticProto) || syntheticProto == null)
                    return;

                // GetOrThrow throws for a missing product. The outer catch swallows that
                // exception, so no ship is patched.
                ProductProto dieselProto = protosDb.GetOrThrow<ProductProto>(Ids.Products.Diesel);
                ProductProto heavyOilProto = protosDb.GetOrThrow<ProductProto>(Ids.Products.HeavyOil);
                ProductProto mechPartsProto = protosDb.GetOrThrow<ProductProto>(Ids.Products.MechanicalParts);
                ProductProto steelProto = protosDb.GetOrThrow<ProductProto>(Ids.Products.Steel);

                var syntheticFuelCost = new AssetValue(mechPartsProto.WithQuantity(100), steelProto.WithQuantity(100));

                // Every ship gets this same instance. Synthetic Diesel fills both the fuel and the
                // locking slot, and Diesel is its only alternative product.
                var syntheticFuel = new CargoShipProto.FuelData(
                    syntheticProto,
                    90.Quantity(),   // FuelPerJourneyBase
                    60.Quantity(),   // FuelPerJourneyPerModule
                    syntheticProto,
                    ImmutableArray.Create<ProductProto>(dieselProto),
                    syntheticFuelCost,
                    60.Percent(),    // PollutionPercent
                    Option<CargoShipProto.Gfx>.None);

                // If CargoShipProto has no public instance field by this name, the patch stops
                // here without changes.
                FieldInfo availableFuelsField = typeof(CargoShipProto).GetField("AvailableFuels", BindingFlags.Public | BindingFlags.Instance);
                if (availableFuelsField == null)
                    return;

                // ---- Synthetic Diesel as fuel ----
                foreach (CargoShipProto proto in protosDb.All<CargoShipProto>())
                {
                    ImmutableArray<CargoShipProto.FuelData> current = proto.AvailableFuels;
                    var newList = new List<CargoShipProto.FuelData>();
                    for (int i = 0; i < current.Length; i++)
                    {
                        CargoShipProto.FuelData item = current[i];
                        // Products are matched by prototype reference. Only the Diesel entry is
                        // rebuilt, and it copies every field except the accepted-products list.
                        if (item.FuelProto == dieselProto)
                        {
                            // This replaces the Diesel entry's accepted list rather than extending
                            // it, so afterwards it holds exactly Heavy Oil and Synthetic Diesel.
                            ImmutableArray<ProductProto> acceptible =
                                ImmutableArray.Create(heavyOilProto, syntheticProto);
                            item = new CargoShipProto.FuelData(
                                item.FuelProto,
                                item.FuelPerJourneyBase,
                                item.FuelPerJourneyPerModule,
                                item.LockingProto,
                                acceptible,
                                item.Cost,
                                item.PollutionPercent,
                                item.CustomGraphics);
                        }
                        newList.Add(item);
                    }
                    // The synthetic option goes after the ship's existing fuels, which keep their
                    // original order.
                    newList.Add(syntheticFuel);
                    ImmutableArray<CargoShipProto.FuelData> updatedFuels =
                        ImmutableArray.Create(newList.ToArray());
                    availableFuelsField.SetValue(proto, updatedFuels);
                }
            }
            catch (Exception) { /* avoid breaking load */ }
        }
    }
}
