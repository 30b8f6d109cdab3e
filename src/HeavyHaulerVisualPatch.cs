using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Heavy Hauler 3D model override: a postfix on TruckMbFactory.Create puts the model of
    /// Assets/HeavyHauler.glb on the views of both Heavy Hauler variants. The other model overrides
    /// (Huge Excavator, Terex truck, Heavy Tanker) use the helpers here.
    /// </summary>
    public static class HeavyHaulerVisualPatch
    {
        /// <summary>Name of the child that carries the override model on a view.</summary>
        public const string ModelChildName = "GP_ModelOverride";

        private static string s_modPath;
        // Each model file is loaded once, kept inactive and copied onto every view.
        private static readonly Dictionary<string, GameObject> s_templates = new Dictionary<string, GameObject>();

        /// <summary>The mod folder; the models are read from its Assets folder. Must be set before Apply.</summary>
        public static void SetModPath(string modPath)
        {
            s_modPath = modPath;
        }

        public static void Apply(Harmony harmony)
        {
            PatchCreate(harmony, "Mafi.Unity.Vehicles.TruckMbFactory, Mafi.Unity", typeof(HeavyHaulerVisualPatch), "Gameplay++ Heavy Hauler model");
        }

        public static void Create_Postfix(Truck entity, EntityMb __result)
        {
            if (entity.Prototype.Id != HeavyHaulerData.HeavyHaulerId && entity.Prototype.Id != HeavyHaulerData.HeavyHaulerHydrogenId)
                return;
            PutModel(__result, "HeavyHauler.glb");
        }

        /// <summary>Patches the factory's Create with the patch class's Create_Postfix; a missing factory is only warned about.</summary>
        internal static void PatchCreate(Harmony harmony, string factoryType, Type patchClass, string feature)
        {
            try
            {
                Type factory = GameplayReflection.GetTypeOrWarn(factoryType, feature);
                MethodInfo create = factory == null ? null
                    : GameplayReflection.GetMethodOrWarn(factory, "Create", BindingFlags.Public | BindingFlags.Instance, feature);
                if (create != null)
                    harmony.Patch(create, postfix: new HarmonyMethod(patchClass, nameof(Create_Postfix)));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Hides the view's own renderers and puts a copy of the model under the view. A view that
        /// already carries the model is left alone; a model that cannot be loaded leaves the view as it is.
        /// </summary>
        internal static GameObject PutModel(EntityMb view, string modelFile)
        {
            try
            {
                GameObject go = view?.gameObject;
                if (go == null || go.transform.Find(ModelChildName) != null) return null;
                GameObject template = GetTemplate(modelFile);
                if (template == null) return null;

                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                GameObject model = UnityEngine.Object.Instantiate(template, go.transform);
                model.name = ModelChildName;
                model.SetActive(true);
                return model;
            }
            catch (Exception) { return null; }
        }

        private static GameObject GetTemplate(string modelFile)
        {
            if (s_templates.TryGetValue(modelFile, out GameObject t) && t != null) return t;
            // Without a mod path the models are looked for beside the mod's DLL, which is the mod folder.
            string root = s_modPath ?? Path.GetDirectoryName(typeof(HeavyHaulerVisualPatch).Assembly.Location);
            t = GlbLoader.Load(Path.Combine(root, "Assets", modelFile));
            if (t == null)
            {
                Mafi.Log.Warning("[GP++] model not found: " + modelFile);
                return null;
            }
            t.name = modelFile;
            t.SetActive(false);
            s_templates[modelFile] = t;
            return t;
        }
    }
}
