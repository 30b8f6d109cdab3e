using System;
using Mafi;
using Mafi.Base;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;

namespace GameplayPP
{
    /// <summary>Registers the mod's vehicles: a diesel and a hydrogen variant, the group of both, and the research node that unlocks both.</summary>
    internal static class VehicleDataHelper
    {
        /// <summary>
        /// create builds one variant from its id, its strings and the fuel it burns. A repeated
        /// registration (the game registers again to validate) adds nothing; a failure is only logged.
        /// </summary>
        public static void RegisterVariants(Mafi.Core.Mods.ProtoRegistrator registrator, DynamicEntityProto.ID dieselId,
            DynamicEntityProto.ID hydrogenId, Proto.ID groupId, ResearchNodeProto.ID researchId, string name, string description,
            Vector2i gridPosition, Func<Proto.ID, Proto.Str, ProductProto, DrivingEntityProto> create)
        {
            ProtosDb db = registrator.PrototypesDb;
            if (db.TryGetProto<DrivingEntityProto>(dieselId, out _)) return;
            try
            {
                string locName = ModTranslation.Get(name);
                string locHydrogen = ModTranslation.Get(name + " (hydrogen)");
                string locDesc = ModTranslation.Get(description);
                DrivingEntityProto diesel = db.Add(create(dieselId, Proto.CreateStr(dieselId, locName, locDesc),
                    db.GetOrThrow<ProductProto>(Ids.Products.Diesel)));
                DrivingEntityProto hydrogen = db.Add(create(hydrogenId, Proto.CreateStr(hydrogenId, locHydrogen, locDesc),
                    db.GetOrThrow<ProductProto>(Ids.Products.Hydrogen)));
                db.Add(new VehicleGroupProto(groupId, Proto.CreateStr(groupId, locName), ImmutableArray.Create(diesel, hydrogen)));

                ResearchNodeProto node = registrator.ResearchNodeProtoBuilder
                    .Start(locName, researchId, 20, "title of a research node in the research tree")
                    .Description(locDesc, "description of a research node in the research tree")
                    .SetGridPosition(gridPosition)
                    .AddParents(db.GetOrThrow<ResearchNodeProto>(Ids.Research.VehicleAssembly2))
                    .BuildAndAdd();
                node.AddProtoToUnlock(diesel, false);
                node.AddProtoToUnlock(hydrogen, false);
                VehicleDepotProto depot = db.GetOrThrow<VehicleDepotProto>(Ids.Buildings.VehiclesDepot);
                depot.AddBuildableEntity(diesel);
                depot.AddBuildableEntity(hydrogen);
            }
            catch (Exception ex)
            {
                Log.Warning("[GP++] " + name + " registration failed: " + ex.Message);
            }
        }
    }
}
