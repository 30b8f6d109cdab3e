using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Mods;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Registers the Pipe Sorter, which takes pipe input at A and hands it out at X and Y, one fluid
    /// per output, and the research node that unlocks it. Its view gets PipeSorterTinter.
    /// </summary>
    public class PipeSorterData : IModData
    {
        public static readonly StaticEntityProto.ID PipeSorterId = new StaticEntityProto.ID("PipeSorter");
        /// <summary>Parent of the Mixed Fluid Pipe's research node.</summary>
        public static readonly ResearchNodeProto.ID PipeSorterResearchId = new ResearchNodeProto.ID("GameplayPP_PipeSorter");

        public void RegisterData(ProtoRegistrator registrator)
        {
            string description = ModTranslation.Get("Separates the fluids arriving from a Mixed Fluid Pipe.");
            RegisterPipeZipper(registrator, PipeSorterId, ModTranslation.Get("Pipe Sorter"), description, BuildingIconPatch.PipeSorterIconPath,
                "A@>[2]>@X",
                "   [2]>@Y");

            RegisterResearch(registrator, PipeSorterResearchId, ModTranslation.Get("Pipe Sorter"), description, new Vector2i(108, -7),
                Ids.Research.ConveyorBeltsT3, PipeSorterId);
        }

        /// <summary>
        /// Adds a zipper with pipe ports under the mod's transport toolbar category. The pipe
        /// balancers and the Gas/Liquid Sorter are registered the same way.
        /// </summary>
        internal static ZipperProto RegisterPipeZipper(ProtoRegistrator registrator, StaticEntityProto.ID id, string name,
            string description, string iconPath, params string[] layout)
        {
            ProtosDb db = registrator.PrototypesDb;
            Proto.ID category = BuildingCategoryHelper.GetSubCategory(registrator, BuildingCategoryHelper.TransportSubId);
            return db.Add(new ZipperProto(id, Proto.CreateStr(id, name, description),
                registrator.LayoutParser.ParseLayoutOrThrow(EntityLayoutParams.Default, layout),
                Costs.Build.CP3(10).Steel(10).MapToEntityCosts(registrator),
                new LayoutEntityProto.Gfx("Assets/Base/Transports/Zippers/ZipperPipe.prefab", Option.Some(iconPath),
                    registrator.GetCategoriesProtos(category))));
        }

        /// <summary>A research node with one parent that unlocks the given buildings.</summary>
        internal static void RegisterResearch(ProtoRegistrator registrator, ResearchNodeProto.ID id, string title, string description,
            Vector2i gridPosition, ResearchNodeProto.ID parent, params StaticEntityProto.ID[] unlocks)
        {
            ResearchNodeProtoBuilder.State node = registrator.ResearchNodeProtoBuilder
                .Start(title, id, 20, "title of a research node in the research tree")
                .Description(description, "description of a research node in the research tree")
                .SetGridPosition(gridPosition)
                .AddParents(registrator.PrototypesDb.GetOrThrow<ResearchNodeProto>(parent));
            foreach (StaticEntityProto.ID unlock in unlocks) node.AddLayoutEntityToUnlock(unlock);
            node.BuildAndAdd();
        }

        /// <summary>
        /// Puts PipeSorterTinter on the Pipe Sorter's model and routes what the sorter receives. If
        /// the model factory is missing, the sorter keeps the vanilla look.
        /// </summary>
        public static void ApplyPatches(Harmony harmony)
        {
            PatchViewFactory(harmony, "Mafi.Unity.Entities.Static.LayoutEntityModelFactory", typeof(PipeSorterData), nameof(ModelCreatePostfix));
            PatchZipperReceive(harmony, typeof(PipeSorterData), nameof(ReceivePrefix));
        }

        /// <summary>
        /// Adds the prefix to the zipper's receive from a port, found through the interface map as
        /// the storages' one is; does nothing if it is missing.
        /// </summary>
        internal static void PatchZipperReceive(Harmony harmony, Type prefixOwner, string prefixName)
        {
            try
            {
                InterfaceMapping map = typeof(Zipper).GetInterfaceMap(typeof(IEntityWithPorts));
                for (int i = 0; i < map.InterfaceMethods.Length; i++)
                {
                    if (!map.InterfaceMethods[i].Name.Contains("ReceiveAsMuchAs")) continue;
                    harmony.Patch(map.TargetMethods[i], prefix: new HarmonyMethod(prefixOwner, prefixName));
                    return;
                }
            }
            catch (Exception) { }
        }

        /// <summary>For each Pipe Sorter, the fluid each output port carries, by port name.</summary>
        private static readonly ConditionalWeakTable<Zipper, Dictionary<char, ProductProto>> s_routes =
            new ConditionalWeakTable<Zipper, Dictionary<char, ProductProto>>();

        /// <summary>
        /// Each fluid leaves the Pipe Sorter on one output: the one already carrying it, else the
        /// first connected output that carries none. With no such output, nothing is taken. Other
        /// zippers are left to vanilla.
        /// </summary>
        static bool ReceivePrefix(object __instance, ProductQuantity pq, ref Quantity __result)
        {
            Zipper sorter = __instance as Zipper;
            if (sorter == null || sorter.Prototype.Id.Value != PipeSorterId.Value) return true;
            Dictionary<char, ProductProto> routes = s_routes.GetOrCreateValue(sorter);
            IoPort output = null;
            foreach (IoPort port in sorter.Ports)
            {
                if (!port.IsConnectedAsOutput) continue;
                routes.TryGetValue(port.Name, out ProductProto carried);
                if (carried == pq.Product) { output = port; break; }
                if (carried == null && output == null) output = port;
            }
            if (output == null) { __result = pq.Quantity; return false; }
            routes[output.Name] = pq.Product;
            __result = new IoPortData(output).SendAsMuchAs(pq);
            return false;
        }

        /// <summary>Adds the postfix to Create of the named view factory; does nothing if either is missing.</summary>
        internal static void PatchViewFactory(Harmony harmony, string factoryTypeName, Type postfixOwner, string postfixName)
        {
            try
            {
                Type factoryType = typeof(Mafi.Unity.Entities.EntityMb).Assembly.GetType(factoryTypeName);
                MethodInfo create = factoryType?.GetMethod("Create", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (create == null) return;
                harmony.Patch(create, postfix: new HarmonyMethod(postfixOwner, postfixName));
            }
            catch (Exception) { }
        }

        static void ModelCreatePostfix(GameObject __result, StaticEntityProto proto)
        {
            if (__result == null || proto == null || proto.Id.Value != PipeSorterId.Value) return;
            if (__result.GetComponent<PipeSorterTinter>() == null) __result.AddComponent<PipeSorterTinter>();
        }
    }
}
