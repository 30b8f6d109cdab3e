/*
 * Registers a machine that burns coal, woodchips or biomass with water to make depleted steam and
 * exhaust, along with three recipes and a research node that unlocks them, and swaps in custom
 * visuals at run time. RegisterData needs the District Heating research node to be registered
 * already. ApplyPatches hooks two Unity-side factory methods, looked up by name through
 * reflection. Their postfixes recognise this machine by its ID and recolour its renderers with
 * materials from a GLB model embedded in the assembly. The machine postfix also attaches
 * SteamHeaterPileMb, but only after SetMaterialManager has supplied a manager, so that call has to
 * come before any heater is built.
 */
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Unity.Terrain;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GameplayPP {

    public class SteamHeaterData : IModData {

        /// <summary>
        /// This ID text is also what ModelCreatePostfix looks for: any prototype whose ID string
        /// contains "SteamHeater" gets the material swap.
        /// </summary>
        public static readonly MachineProto.ID SteamHeaterId =
            new MachineProto.ID("SteamHeater");
        /// <summary>
        /// All three recipe IDs are unlocked together by the research node built at the end of
        /// RegisterData.
        /// </summary>
        public static readonly RecipeProto.ID SteamHeaterRecipeId =
            new RecipeProto.ID("Recipe_SteamHeater_BoilWater");
        public static readonly RecipeProto.ID SteamHeaterWoodRecipeId =
            new RecipeProto.ID("Recipe_SteamHeater_BoilWaterWood");
        public static readonly RecipeProto.ID SteamHeaterBiomassRecipeId =
            new RecipeProto.ID("Recipe_SteamHeater_BoilWaterBiomass");
        public static readonly ResearchNodeProto.ID SteamHeaterResearchId =
            new ResearchNodeProto.ID("GameplayPP_SteamHeater");

        public void RegisterData(ProtoRegistrator registrator) {
            ProtosDb db = registrator.PrototypesDb;

            // Building prefab: reuse the prefab of a loaded Settlement Waste
            // Module; fall back to the vanilla path if none is found.
            string prefab = "Assets/Base/Settlements/WasteModule.prefab";
            // Any exception during the scan is swallowed, which leaves either the vanilla path or
            // the first non-empty PrefabPath that was found.
            try {
                // The first module whose Graphics has a non-empty prefab path wins; null entries
                // and entries without graphics are skipped by the null checks.
                foreach (SettlementWasteModuleProto candidate in db.All<SettlementWasteModuleProto>()) {
                    if (candidate == null) continue;
                    if (candidate.Graphics?.PrefabPath != null &&
                        candidate.Graphics.PrefabPath.Length > 0) {
                        prefab = candidate.Graphics.PrefabPath;
                        break;
                    }
                }
            } catch (Exception) { }

            // Validate product IDs exist
            db.GetOrThrow<ProductProto>(Ids.Products.Water);
            // The looked-up values are discarded; GetOrThrow throws if either product is missing,
            // which ends RegisterData before any machine or recipe is added.
            db.GetOrThrow<ProductProto>(Ids.Products.SteamDepleted);

            Proto.ID other = BuildingCategoryHelper.GetSubCategory(
                registrator, BuildingCategoryHelper.OtherSubId);
            // The same translated text serves as the description of both the machine and the
            // research node.
            string description = ModTranslation.Get(
                "Burns coal, woodchips, or biomass with water to produce depleted steam — the product the District Heater needs to warm your settlements. " +
                "Coal (10/cycle, efficient), woodchips (30/cycle, renewable), or biomass (20/cycle, agricultural). " +
                "Only outputs depleted steam (the lowest energy tier), so it can't be used to power turbines. " +
                "Pipe water in, drop fuel in, pipe depleted steam out. Runs on electricity for controls and pumps.");

            // The cost helpers are nested, so they apply from the innermost out: 40 and 40 from
            // the two CP helpers, then 80 steel, 6 workers, and a tier-one maintenance of 6. The
            // letters beside the ports in the layout rows (W, E, C and S) are the port names that
            // the recipes below bind their inputs and outputs to.
            MachineProto heater = registrator.MachineProtoBuilder
                .Start(ModTranslation.Get("Steam Heater"), SteamHeaterId, "name of a machine")
                .Description(description, "short description of a machine")
                .SetCost(
                    EntityCostsBuilderExtensions.MaintenanceT1(
                        Mafi.Base.EntityCostsBuilderExtensions.Steel(
                            Mafi.Base.EntityCostsBuilderExtensions.CP2(
                                Mafi.Base.EntityCostsBuilderExtensions.CP(
                                    Mafi.Base.Costs.Build, 40), 40), 80).Workers(6), 6),
                    false)
                .SetElectricityConsumption(200.Kw())
                .SetCategories(other)
                .SetLayout(
                    new EntityLayoutParams(null, null, false, Ids.TerrainTileSurfaces.SettlementPaths),
                    new string[] {
                        "[4][4][4][4][5][5][5][5][5][5][4]   ",
                        "[4][4][4][4][5][5][5][5][5][5][4]<W@",
                        "[4][4][4][4][5][5][5][5][5][5][4]>E@",
                        "[4][4][4][4][5][5][5][5][5][5][4]<C~",
                        "[4][4][4][4][5][5][5][5][5][5][4]   ",
                        "[4][4][4][4][5][5][5][5][5][5][4]>S@",
                        "[4][4][4][4][5][5][5][5][5][5][4]   ",
                    })
                .SetPrefabPath(prefab)
                .SetCustomIconPath("GameplayPP/Icons/SteamHeater.png")
                .SetBuffersMultiplier(20)
                .BuildAndAdd();

            // Coal recipe: each 60-second cycle takes 40 water and 10 coal and gives 40 depleted
            // steam plus 35 exhaust.
            RecipeProtoBuilder.State boilRecipe =
                RecipeCompat.Start(registrator, SteamHeaterRecipeId,
                    ModTranslation.Get("Coal-fired steam"), heater);
            // The woodchip and biomass recipes that follow are written as static extension calls,
            // read from the inside out. Both feed their fuel through the same port C as coal, and
            // both emit 10 exhaust instead of 35.
            RecipeCompat.Finish(boilRecipe
                .AddInput(40, Ids.Products.Water, "W")
                .AddInput(10, Ids.Products.Coal, "C")
                .AddOutput(40, Ids.Products.SteamDepleted, "S")
                .AddOutput(35, Ids.Products.Exhaust, "E"),
                heater, 60.Seconds());

            // Woodchip-boil variant: 30 Woodchips produces 40 Steam depleted.
            RecipeCompat.Finish(
                RecipeProtoBuilderExtensions.AddOutput(
                RecipeProtoBuilderExtensions.AddOutput(
                    RecipeProtoBuilderExtensions.AddInput(
                        RecipeProtoBuilderExtensions.AddInput(
                            RecipeCompat.Start(registrator, SteamHeaterWoodRecipeId,
                                ModTranslation.Get("Woodchip-fired steam"), heater),
                        40, Ids.Products.Water, "W"),
                    30, Ids.Products.Woodchips, "C"),
                40, Ids.Products.SteamDepleted, "S"),
                10, Ids.Products.Exhaust, "E"),
                heater, 60.Seconds());

            // Slow biomass boil variant: 20 Biomass produces 40 Steam depleted.
            RecipeCompat.Finish(
                RecipeProtoBuilderExtensions.AddOutput(
                RecipeProtoBuilderExtensions.AddOutput(
                    RecipeProtoBuilderExtensions.AddInput(
                        RecipeProtoBuilderExtensions.AddInput(
                            RecipeCompat.Start(registrator, SteamHeaterBiomassRecipeId,
                                ModTranslation.Get("Biomass-fired steam"), heater),
                        40, Ids.Products.Water, "W"),
                    20, Ids.Products.Biomass, "C"),
                40, Ids.Products.SteamDepleted, "S"),
                10, Ids.Products.Exhaust, "E"),
                heater, 60.Seconds());

            // GetOrThrow throws unless District Heating was registered earlier; the new node is
            // placed under it as a child.
            ResearchNodeProto districtHeating = db.GetOrThrow<ResearchNodeProto>(
                DistrictHeatingData.DistrictHeatingResearchId);
            // The node sits at grid position (72, -9) and unlocks the machine together with all
            // three recipes, using the IDs declared at the top of the class.
            registrator.ResearchNodeProtoBuilder
                .Start(ModTranslation.Get("Steam Heater"), SteamHeaterResearchId, 20,
                    "title of a research node in the research tree")
                .Description(description,
                    "description of a research node in the research tree")
                .SetGridPosition(new Vector2i(72, -9))
                .AddParents(districtHeating)
                .AddMachineToUnlock(SteamHeaterId)
                .AddRecipeToUnlock(SteamHeaterRecipeId)
                .AddRecipeToUnlock(SteamHeaterWoodRecipeId)
                .AddRecipeToUnlock(SteamHeaterBiomassRecipeId)
                .BuildAndAdd();
        }

        /// <summary>
        /// Both targets are found by type and method name in the assembly that holds EntityMb, and
        /// each patch is skipped when its type or method is not found. A single try block covers
        /// both: an exception while patching the first leaves the second unpatched, while an
        /// exception on the second keeps the first.
        /// </summary>
        public static void ApplyPatches(HarmonyLib.Harmony harmony) {
            try {
                System.Reflection.Assembly unityAssembly = typeof(Mafi.Unity.Entities.EntityMb).Assembly;

                Type machineFactoryType = unityAssembly.GetType("Mafi.Unity.Entities.Static.MachineMbFactory");
                if (machineFactoryType != null) {
                    // Only the instance overload of Create that takes a single Machine is matched.
                    // Harmony fills the postfix's entity parameter from the original argument of
                    // the same name.
                    System.Reflection.MethodInfo createMethod = machineFactoryType.GetMethod("Create",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance,
                        null, new Type[] { typeof(Machine) }, null);
                    if (createMethod != null) {
                        HarmonyLib.HarmonyMethod postfix = new HarmonyLib.HarmonyMethod(
                            typeof(SteamHeaterData).GetMethod("MachineMbFactoryCreatePostfix",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
                        harmony.Patch(createMethod, postfix: postfix);
                    }
                }

                Type modelFactoryType = unityAssembly.GetType("Mafi.Unity.Entities.Static.LayoutEntityModelFactory");
                if (modelFactoryType != null) {
                    // No parameter types are given, so the lookup uses only the name and the
                    // binding flags. ModelCreatePostfix reads the prototype through a parameter
                    // named proto, which Harmony fills from the original argument of that name.
                    System.Reflection.MethodInfo createMethod = modelFactoryType.GetMethod("Create",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance);
                    if (createMethod != null) {
                        HarmonyLib.HarmonyMethod postfix = new HarmonyLib.HarmonyMethod(
                            typeof(SteamHeaterData).GetMethod("ModelCreatePostfix",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
                        harmony.Patch(createMethod, postfix: postfix);
                    }
                }
            } catch (System.Exception) { }
        }

        /// <summary>
        /// While this field is null, MachineMbFactoryCreatePostfix returns early, so heaters built
        /// before this call get neither the pile hook nor the material swap on that path.
        /// </summary>
        public static void SetMaterialManager(LooseProductMaterialManager mgr) {
            s_materialManager = mgr;
        }
        internal static LooseProductMaterialManager s_materialManager;

        const string GLB_RESOURCE = "GameplayPP.Assets.Steam_heater.glb";
        static GameObject s_cachedModel;
        /// <summary>
        /// Loads the embedded GLB once and keeps it as an inactive template that survives scene
        /// loads. A missing resource or a failed load returns null without caching anything, so the
        /// next call tries again.
        /// </summary>
        static GameObject LoadCachedModel() {
            if (s_cachedModel != null) return s_cachedModel;
            try {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                byte[] bytes;
                using (var stream = asm.GetManifestResourceStream(GLB_RESOURCE)) {
                    if (stream == null) return null;
                    bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                }
                s_cachedModel = GlbLoader.LoadFromBytes(bytes);
                if (s_cachedModel == null) return null;
                s_cachedModel.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_cachedModel);
                return s_cachedModel;
            } catch (Exception) { return null; }
        }

        // Walks up the parent chain to check whether the transform belongs to
        // the "Pile" child.
        static bool IsPartOfPile(Transform t) {
            while (t != null) {
                if (t.name == "Pile") return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Copies materials, not meshes. Source and host renderers are paired by their order in
        /// GetComponentsInChildren, and only the first min(source, host) pairs change. For example,
        /// with 3 source renderers and 5 non-pile host renderers, hosts 0 to 2 take the GLB
        /// materials and hosts 3 and 4 keep their own. Renderers under Pile are excluded so the
        /// loose-product material is not overwritten.
        /// </summary>
        static void SwapToCustomGlb(GameObject host) {
            try {
                if (host == null) return;
                var model = LoadCachedModel();
                if (model == null) return;
                MeshRenderer[] srcRenderers = model.GetComponentsInChildren<MeshRenderer>(true);
                if (srcRenderers == null || srcRenderers.Length == 0) return;

                var allDstList = new System.Collections.Generic.List<MeshRenderer>();
                MeshRenderer[] all = host.GetComponentsInChildren<MeshRenderer>(true);
                foreach (var renderer in all) {
                    if (renderer == null) continue;
                    if (IsPartOfPile(renderer.transform)) continue;
                    allDstList.Add(renderer);
                }
                if (allDstList.Count == 0) return;

                int count = Math.Min(srcRenderers.Length, allDstList.Count);
                for (int i = 0; i < count; i++) {
                    Material[] srcMats = srcRenderers[i].sharedMaterials;
                    if (srcMats == null || srcMats.Length == 0) continue;
                    allDstList[i].sharedMaterials = srcMats;
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// The prototype's ID comes from a public instance property named Id and is compared as
        /// text; a prototype without such a property is left unchanged.
        /// </summary>
        static void ModelCreatePostfix(ref GameObject __result, object proto) {
            try {
                if (__result == null || proto == null) return;
                // Read the proto's Id via reflection
                PropertyInfo idProp = null;
                foreach (var p in proto.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                    if (p.Name == "Id") { idProp = p; break; }
                }
                string protoId = null;
                if (idProp != null) {
                    var idValue = idProp.GetValue(proto);
                    protoId = idValue?.ToString();
                }
                if (protoId == null || !protoId.Contains("SteamHeater")) return;
                SwapToCustomGlb(__result);
            } catch (Exception) { }
        }

        /// <summary>
        /// Matches the heater by exact ID value, attaches SteamHeaterPileMb to the created object's
        /// GameObject, and then recolours it. If __result is not a Component, the postfix ends
        /// without making any change.
        /// </summary>
        static void MachineMbFactoryCreatePostfix(Machine entity, object __result) {
            try {
                if (entity == null || __result == null) return;
                if (s_materialManager == null) return;
                if (entity.Prototype == null || entity.Prototype.Id.Value != SteamHeaterId.Value) return;
                var component = __result as Component;
                if (component == null) return;
                GameObject host = component.gameObject;
                var hook = host.AddComponent<SteamHeaterPileMb>();
                hook.Initialize(entity, s_materialManager);
                SwapToCustomGlb(host);
            } catch (Exception) { }
        }

    }

}
