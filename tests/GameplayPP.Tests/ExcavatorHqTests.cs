/*
 * Checks two mod visuals without a running game. The first is the ExcavatorParkingTinter
 * component, which after one frame recolours a building's parts by their height. The second is
 * ExcavatorParkingVisualPatch.TryGetIcon, which makes the HQ's icon from the vehicle depot's icon
 * file. Both must share what they make: two tinted buildings end up with the same material copies,
 * and two icon requests give back the same sprite.
 */
using System.IO;
using System.Linq;
using GameplayPP;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Unity;
using UnityEngine;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    public class ExcavatorHqTests
    {
        [Fact]
        public void ExcavatorParkingTinter_tints_roof_and_walls_by_height_and_shares_the_tinted_copies()
        {
            // Both buildings start from one white Standard material, so any tint must come from
            // copies. The later assert that the source is still white shows it was not changed in
            // place.
            var source = new Material(Shader.Find("Standard"));
            // The roof part sits at height 10 and the wall part at 0; that height decides which
            // gets the terracotta tint and which the slate.
            GameObject first = Building(source, out MeshRenderer roof, out MeshRenderer wall);
            GameObject second = Building(source, out MeshRenderer roof2, out MeshRenderer wall2);
            first.AddComponent<ExcavatorParkingTinter>();
            second.AddComponent<ExcavatorParkingTinter>();

            // One frame runs both tinters.
            MonoBehaviourRunner.RunFrame(0.02f);

            Color roofColor = roof.sharedMaterial.GetColor("_Color");
            Color wallColor = wall.sharedMaterial.GetColor("_Color");
            Assert.True(roofColor.r > roofColor.g && roofColor.g > roofColor.b, "roof is terracotta");
            Assert.True(wallColor.b > wallColor.r && wallColor.r == wallColor.g, "walls are slate");
            Assert.Equal(Color.white, source.GetColor("_Color"));
            Assert.Same(roof.sharedMaterial, roof2.sharedMaterial);
            Assert.Same(wall.sharedMaterial, wall2.sharedMaterial);
            Object.Destroy(first);
            Object.Destroy(second);
        }

        [Fact]
        public void ExcavatorParkingVisualPatch_icon_is_the_garage_icon_retinted_once()
        {
            var db = new ProtosDb();
            new ProtoRegistrator(db).RegisterData<BaseData>();
            // The depot icon is written as a 3 by 1 PNG under a temporary folder, at the relative
            // path the depot proto gives, so an AssetsDb rooted there finds it.
            string root = Directory.CreateTempSubdirectory("gpp-exc-").FullName;
            string icon = Path.Combine(root, db.GetOrThrow<LayoutEntityProto>(Ids.Buildings.VehiclesDepotT3).Graphics.IconPath);
            Directory.CreateDirectory(Path.GetDirectoryName(icon));
            // White (lum 1), grey 102 (lum 0.4) and near-black 10 (kept).
            File.WriteAllBytes(icon, WarehouseTests.Png(3, 1, 255, 255, 255, 255, 102, 102, 102, 255, 10, 10, 10, 255));
            ExcavatorParkingVisualPatch.SetProtosDb(db);

            Sprite sprite = null;
            // TryGetIcon returns false yet hands the sprite back through ref. The pixels are then
            // checked in the order they were written.
            Assert.False(ExcavatorParkingVisualPatch.TryGetIcon(new AssetsDb(root), ref sprite));
            Color[] px = sprite.texture.GetPixels();
            // The white pixel turns warm (0.75, 0.48, 0.26), the grey one almost neutral (0.24,
            // 0.24, 0.26), and the near-black one keeps its 10/255.
            Assert.Equal(0.75f, px[0].r, 2); Assert.Equal(0.48f, px[0].g, 2); Assert.Equal(0.26f, px[0].b, 2);
            Assert.Equal(0.24f, px[1].r, 2); Assert.Equal(0.24f, px[1].g, 2); Assert.Equal(0.26f, px[1].b, 2);
            Assert.Equal(10 / 255f, px[2].r, 3);
            Sprite again = null;
            // A second call with a fresh AssetsDb returns the very same sprite, so the icon is
            // made once and reused.
            Assert.False(ExcavatorParkingVisualPatch.TryGetIcon(new AssetsDb(root), ref again));
            Assert.Same(sprite, again);
        }

        private static GameObject Building(Material material, out MeshRenderer roof, out MeshRenderer wall)
        {
            var root = new GameObject("ExcavatorParking");
            roof = Part(root, 10f, material);
            wall = Part(root, 0f, material);
            return root;
        }

        private static MeshRenderer Part(GameObject root, float height, Material material)
        {
            var go = new GameObject("part");
            go.transform.SetParent(root.transform, false);
            // Each part is a one-triangle mesh spanning from its height to height + 2. Its bounds
            // are recalculated so the tinter sees where it really sits.
            var mesh = new Mesh { vertices = new[] { new Vector3(0, height, 0), new Vector3(4, height + 2, 4), new Vector3(4, height, 0) } };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }
    }
}
