/*
 * Hooks a Harmony postfix onto EntityMb.Initialize so every entity view runs through
 * OnEntityInitialized, which ignores all but static entities whose prototype id equals the
 * Excavator Parking id. For a match it disables the prefab's VehicleDepotMb behaviours, adds a
 * door driver child and a tinter, and works out the building's anchor tile. It then rotates three
 * prefab-local offsets (door, inside and spawn-drive) by the building's yaw in quarter turns and
 * registers the entity id, anchor, tiles and game object with ExcavatorParkingManager. Apply has
 * to run before the views are initialized, since views initialized earlier never reach the
 * postfix.
 */
using System;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Unity.Entities;
using UnityEngine;

namespace GameplayPP
{
    // Postfix on EntityMb.Initialize that sets up the Excavator Parking visuals and registers the building.
    public static class ExcavatorParkingEntityPatch
    {
        // Entry point: installs the postfix.
        public static void Apply(HarmonyLib.Harmony harmony)
        {
            try
            {
                // Type.GetMethod throws when several Initialize overloads match these flags; the
                // catch then leaves the method unpatched.
                var method = typeof(EntityMb).GetMethod(
                    "Initialize",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.FlattenHierarchy);
                if (method != null)
                {
                    // Harmony fills the __instance parameter by its name, so the postfix must stay
                    // static and keep both its method name and its parameter name.
                    var postfix = typeof(ExcavatorParkingEntityPatch).GetMethod(
                        "OnEntityInitialized",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                }
            }
            catch (Exception)
            {
            }
        }

        // Postfix: called after EntityMb.Initialize completes.
        private static void OnEntityInitialized(EntityMb __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                var entity = __instance.Entity;
                if (entity == null || entity.Prototype == null)
                {
                    return;
                }

                // Compares the raw id values, so only entities built from the parking prototype go
                // on to the setup steps.
                if (entity.Prototype.Id.Value != ExcavatorParkingData.ExcavatorParkingId.Value)
                {
                    return;
                }

                if (!(entity is IStaticEntity))
                {
                    return;
                }

                // The setup steps below each guard against running twice on the same object, so a
                // repeated Initialize adds no second driver or tinter.
                var go = __instance.gameObject;

                DisableVanillaDepotComponents(go);
                // The entity id lets the driver ask ExcavatorParkingManager.IsDoorOpen about this
                // particular building.
                AttachDoorAnimator(go, entity.Id.Value);
                AttachTinter(go);

                Tile2f anchor;
                // Falls back to tile (0, 0) when anchor lookup throws, for example if reading the
                // transform fails.
                try { anchor = GetEntityAnchorTile(entity, go); }
                catch { anchor = new Tile2f(Fix32.FromInt(0), Fix32.FromInt(0)); }

                var tiles = ComputeTiles(anchor, go);
                Tile2i doorTile = tiles.Item1;
                Tile2i insideTile = tiles.Item2;
                Tile2i spawnDriveTile = tiles.Item3;

                ExcavatorParkingManager.RegisterHQ(entity.Id.Value, anchor, doorTile, insideTile, spawnDriveTile, go);
            }
            catch (Exception)
            {
            }
        }

        // Stop the prefab's built-in depot MonoBehaviours from firing.
        private static void DisableVanillaDepotComponents(GameObject root)
        {
            try
            {
                var all = root.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    var c = all[i];
                    if (c == null) continue;
                    // Matching by type name needs no compile-time reference to the vanilla type;
                    // includeInactive above also reaches disabled children.
                    if (c.GetType().Name == "VehicleDepotMb")
                    {
                        try { c.enabled = false; } catch { }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Adds the tinter component once.
        private static void AttachTinter(GameObject root)
        {
            try
            {
                var existing = root.GetComponent<ExcavatorParkingTinter>();
                if (existing != null) return;
                root.AddComponent<ExcavatorParkingTinter>();
            }
            catch (Exception)
            {
            }
        }

        // Attach a driver component pointed at the prefab's door animator; pass entity id for IsDoorOpen.
        private static void AttachDoorAnimator(GameObject root, int entityId)
        {
            try
            {
                const string DriverName = "__ExcavatorParkingDoorDriver";
                // The named child marks that a driver already exists; Find only looks at direct
                // children, which is where the driver is placed.
                if (root.transform.Find(DriverName) != null) return;

                // The driver takes the first Animator found under the root, inactive ones
                // included; with none found, the building gets no driver at all.
                var animator = root.GetComponentInChildren<Animator>(true);
                if (animator == null) return;

                var driverGo = new GameObject(DriverName);
                // worldPositionStays false keeps the driver at the root's local origin.
                driverGo.transform.SetParent(root.transform, false);
                var driver = driverGo.AddComponent<ExcavatorParkingDoorAnimator>();
                driver.HQEntityId = entityId;
                driver.TargetAnimator = animator;
            }
            catch (Exception)
            {
            }
        }

        // Rotate a prefab-local offset by rot quarter turns and add it to the anchor.
        private static Tile2i RotateRelTile(int ax, int ay, float relX, float relY, int rot)
        {
            int rx;
            int ry;
            switch (rot)
            {
                // Offsets are truncated toward zero before rotating. For example, the fallback
                // door offset (25, 10) with rot 1 gives (10, -25), so anchor (100, 50) yields door
                // tile (110, 25); with rot 2 it yields (75, 40).
                case 1: rx = (int)relY;  ry = -(int)relX; break;  // 90 CW
                case 2: rx = -(int)relX; ry = -(int)relY; break;  // 180
                case 3: rx = -(int)relY; ry = (int)relX;  break;  // 270 CW
                default: rx = (int)relX; ry = (int)relY;  break;  // 0
            }
            return new Tile2i(ax + rx, ay + ry);
        }

        // Prefab-local offsets of the door, inside and spawn-drive tiles, used when the
        // manager has no loaded vanilla T3 positions.
        private static readonly float VanillaT3DoorRelX = 25f;
        /// <summary>
        /// These values apply only while the manager's VanillaT3PositionsLoaded is false, as
        /// ComputeTiles chooses.
        /// </summary>
        private static readonly float VanillaT3DoorRelY = 10f;
        private static readonly float VanillaT3InsideRelX = 10f;
        private static readonly float VanillaT3InsideRelY = 10f;
        private static readonly float VanillaT3SpawnDriveRelX = 28f;
        private static readonly float VanillaT3SpawnDriveRelY = 10f;

        // Returns the door, inside and spawn-drive tiles, rotated with the building around the anchor.
        private static (Tile2i, Tile2i, Tile2i) ComputeTiles(Tile2f anchor, GameObject go)
        {
            // Yaw is rounded to the nearest quarter turn and wrapped into 0..3, even for negative
            // input: 270 degrees gives 3, and 359.9 degrees rounds to 4 and wraps to 0.
            int rot = ((int)Mathf.Round(go.transform.eulerAngles.y / 90f) % 4 + 4) % 4;
            // Flooring makes the anchor the tile that contains the position, so 12.7 becomes 12.
            int ax = anchor.X.ToIntFloored();
            int ay = anchor.Y.ToIntFloored();

            float relX;
            float relY;
            float iRelX;
            float iRelY;
            float sRelX;
            float sRelY;
            if (ExcavatorParkingManager.VanillaT3PositionsLoaded)
            {
                // The manager's despawn offset takes the place of the door offset.
                relX = ExcavatorParkingManager.VanillaT3DespawnRelX;
                relY = ExcavatorParkingManager.VanillaT3DespawnRelY;
                iRelX = ExcavatorParkingManager.VanillaT3InsideRelX;
                iRelY = ExcavatorParkingManager.VanillaT3InsideRelY;
                sRelX = ExcavatorParkingManager.VanillaT3SpawnDriveRelX;
                sRelY = ExcavatorParkingManager.VanillaT3SpawnDriveRelY;
            }
            else
            {
                relX = VanillaT3DoorRelX;
                relY = VanillaT3DoorRelY;
                iRelX = VanillaT3InsideRelX;
                iRelY = VanillaT3InsideRelY;
                sRelX = VanillaT3SpawnDriveRelX;
                sRelY = VanillaT3SpawnDriveRelY;
            }

            var doorTile = RotateRelTile(ax, ay, relX, relY, rot);
            var insideTile = RotateRelTile(ax, ay, iRelX, iRelY, rot);
            var spawnDriveTile = RotateRelTile(ax, ay, sRelX, sRelY, rot);

            return (doorTile, insideTile, spawnDriveTile);
        }

        // Anchor tile from the entity's position, falling back to the game object's world position.
        private static Tile2f GetEntityAnchorTile(IEntity entity, GameObject go)
        {
            try
            {
                // Read through reflection; the value is used only when it is boxed as a Tile2f.
                var prop = entity.GetType().GetProperty("Position2f");
                if (prop != null)
                {
                    var val = prop.GetValue(entity);
                    if (val is Tile2f)
                    {
                        return (Tile2f)val;
                    }
                }
            }
            catch { }

            try
            {
                // The second try converts an integer Position into a Tile2f when Position2f is
                // absent or of another type.
                var prop = entity.GetType().GetProperty("Position");
                if (prop != null)
                {
                    var val = prop.GetValue(entity);
                    if (val is Tile2i)
                    {
                        var tile = (Tile2i)val;
                        return new Tile2f(Fix32.FromInt(tile.X), Fix32.FromInt(tile.Y));
                    }
                }
            }
            catch { }

            // As a last resort, the world x and z of the game object are used directly as the
            // anchor's X and Y.
            var worldPos = go.transform.position;
            return new Tile2f(Fix32.FromFloat(worldPos.x), Fix32.FromFloat(worldPos.z));
        }
    }
}
