using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Unity.Entities;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Postfix on EntityMb.Initialize for the Truck HQ's view: switches off the vanilla depot
    /// behaviour of the reused depot model, drives its doors from ParkingHQManager, works out the
    /// drive, inside and evict tiles and registers the building with ParkingHQManager. This is the
    /// only way a Truck HQ comes under management.
    /// </summary>
    public static class ParkingHQEntityPatch
    {
        private const string DoorDriverName = "__ParkingHQDoorDriver";

        // The mod folder; the Truck HQ view uses the vanilla depot model and needs no file of its
        // own, so it is only kept.
        private static string s_modPath;

        public static void SetModPath(string modPath)
        {
            s_modPath = modPath;
        }

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo method = typeof(EntityMb).GetMethod("Initialize",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                if (method == null)
                {
                    return;
                }
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(ParkingHQEntityPatch).GetMethod(nameof(OnEntityInitialized),
                    BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception)
            {
            }
        }

        private static void OnEntityInitialized(EntityMb __instance)
        {
            try
            {
                IEntity entity = __instance?.Entity;
                // The postfix runs for every view, so every other proto leaves here.
                if (entity?.Prototype == null || entity.Prototype.Id.Value != ParkingHouseData.ParkingHQId.Value)
                {
                    return;
                }
                if (!(entity is StaticEntity building))
                {
                    return;
                }
                GameObject go = __instance.gameObject;
                DisableVanillaDepotComponents(go);
                AttachDoorDrivers(go, entity.Id.Value);

                Tile2f anchor = building.CenterTile.Xy.CenterTile2f;
                // Yaw in quarter turns, 0..3; -90 degrees gives 3.
                int rot = ((int)Mathf.Round(go.transform.eulerAngles.y / 90f) % 4 + 4) % 4;
                Tile2i driveTile = Offset(anchor, ParkingHQManager.VanillaDespawnRelX, ParkingHQManager.VanillaDespawnRelY, rot);
                Tile2i insideTile = Offset(anchor, ParkingHQManager.VanillaInsideRelX, ParkingHQManager.VanillaInsideRelY, rot);
                // Released trucks drive on past the door, as far again as the door is from the
                // inside tile, so the exit lane stays clear.
                Tile2i evictDriveTile = new Tile2i(2 * driveTile.X - insideTile.X, 2 * driveTile.Y - insideTile.Y);

                ParkingHQManager.RegisterHQ(entity.Id.Value, anchor, driveTile, insideTile, evictDriveTile, go);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The depot-relative offset turned clockwise by rot quarter turns and added to the anchor;
        /// fractions are truncated toward zero, as the vanilla offsets are whole tiles.
        /// </summary>
        private static Tile2i Offset(Tile2f anchor, float relX, float relY, int rot)
        {
            int x = (int)relX;
            int y = (int)relY;
            for (int i = 0; i < rot; i++)
            {
                int turned = x;
                x = y;
                y = -turned;
            }
            return new Tile2i(anchor.X.ToIntFloored() + x, anchor.Y.ToIntFloored() + y);
        }

        // The reused depot model carries the vanilla depot behaviour, matched by type name.
        private static void DisableVanillaDepotComponents(GameObject root)
        {
            foreach (MonoBehaviour c in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c != null && c.GetType().Name == "VehicleDepotMb")
                {
                    c.enabled = false;
                }
            }
        }

        /// <summary>
        /// The model's first animator is the entry door and its second, if any, the exit door; a
        /// model with a single door opens it for either. A repeated Initialize finds the drivers
        /// already there and adds none.
        /// </summary>
        private static void AttachDoorDrivers(GameObject root, int entityId)
        {
            if (root.transform.Find(DoorDriverName) != null)
            {
                return;
            }
            Animator[] animators = root.GetComponentsInChildren<Animator>(true);
            if (animators.Length == 0)
            {
                return;
            }
            var driverGo = new GameObject(DoorDriverName);
            driverGo.transform.SetParent(root.transform, false);
            for (int i = 0; i < animators.Length && i < 2; i++)
            {
                DoorDriver driver = driverGo.AddComponent<DoorDriver>();
                driver.HQEntityId = entityId;
                driver.TargetAnimator = animators[i];
                driver.Door = animators.Length == 1 ? DoorKind.Either : i == 0 ? DoorKind.Entry : DoorKind.Exit;
            }
        }

        public enum DoorKind { Entry, Exit, Either }

        /// <summary>Plays the door clip to the open or closed end as ParkingHQManager holds the door.</summary>
        public sealed class DoorDriver : MonoBehaviour
        {
            // A full open or close takes about 1.67 s of game time.
            private const float OpenSpeed = 0.6f;
            private static readonly int DoorUpHash = Animator.StringToHash("VehicleDepot_DoorUp");

            public int HQEntityId;
            public DoorKind Door;
            public Animator TargetAnimator;
            /// <summary>0 closed, 1 open.</summary>
            public float OpenAmount { get; private set; }
            private bool m_applied;

            public bool IsOpenWanted()
            {
                switch (Door)
                {
                    case DoorKind.Entry: return ParkingHQManager.IsEntryDoorOpen(HQEntityId);
                    case DoorKind.Exit: return ParkingHQManager.IsExitDoorOpen(HQEntityId);
                    default: return ParkingHQManager.IsEntryDoorOpen(HQEntityId) || ParkingHQManager.IsExitDoorOpen(HQEntityId);
                }
            }

            private void LateUpdate()
            {
                if (TargetAnimator == null)
                {
                    return;
                }
                float t = Mathf.MoveTowards(OpenAmount, IsOpenWanted() ? 1f : 0f, Time.deltaTime * OpenSpeed);
                // The clip is only played again when the door moved; the first frame always plays.
                if (m_applied && t == OpenAmount)
                {
                    return;
                }
                OpenAmount = t;
                m_applied = true;
                try
                {
                    // speed 0 holds the clip at the chosen time instead of letting it run.
                    TargetAnimator.speed = 0f;
                    TargetAnimator.Play(DoorUpHash, 0, t);
                    TargetAnimator.Update(0f);
                }
                catch
                {
                    // never break the frame loop
                }
            }
        }
    }
}
