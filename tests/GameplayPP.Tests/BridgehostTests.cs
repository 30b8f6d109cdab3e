using System.IO;
using System.Linq;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.GameLoop;
using Mafi.Core.Mods;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Unity.Entities;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.InputControl.Factory;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The Bridge Port Host: its port routing, its saved settings, its markers, its texture and the hub highlight.</summary>
    public class BridgehostTests
    {
        private static readonly object s_patchLock = new object();
        private static bool s_patched;

        private readonly ProtosDb m_db = new ProtosDb();
        private readonly StorageProto m_hostProto;

        public BridgehostTests()
        {
            var registrator = new ProtoRegistrator(m_db);
            registrator.RegisterData<BaseData>();
            registrator.RegisterData<BridgePortHostData>();
            m_hostProto = m_db.GetOrThrow<StorageProto>(BridgePortHostData.BridgePortHostId);
            lock (s_patchLock)
            {
                if (!s_patched) BridgePortHostData.ApplyPatches(new Harmony("tests.bridgehost"));
                s_patched = true;
            }
        }

        private Storage NewHost(int id, int x) => new Storage(new EntityId(id), m_hostProto, new Tile3i(x, 0, 0), new EntityContext(m_db));
        private ProductProto Product(ProductProto.ID id) => m_db.GetOrThrow<ProductProto>(id);
        private static IoPort Port(Storage s, char name) => s.Ports.First(p => p.Name == name);

        [Fact]
        public void Host_takes_one_fluid_into_its_fluid_slot_and_sends_its_output_slots_through_B()
        {
            Storage host = NewHost(9101, 0);
            Storage receiver = NewHost(9102, 20);
            ProductProto water = Product(Ids.Products.Water), coal = Product(Ids.Products.Coal);
            var ports = (IEntityWithPorts)host;

            // Fluid goes to extra slot 0 up to its capacity; another fluid is refused; loose goods go to the core slot.
            Assert.Equal(new Quantity(50), ports.ReceiveAsMuchAsFromPort(new ProductQuantity(water, new Quantity(250)), Port(host, 'C').Data));
            Assert.Equal(new Quantity(BridgePortHostData.CAPACITY), BridgePortHostData.GetExtraBuffer(9101, 0).Quantity);
            Assert.Equal(new Quantity(10), ports.ReceiveAsMuchAsFromPort(new ProductQuantity(Product(Ids.Products.Diesel), new Quantity(10)), Port(host, 'C').Data));
            Assert.Equal(Quantity.Zero, ports.ReceiveAsMuchAsFromPort(new ProductQuantity(coal, new Quantity(40)), Port(host, 'A').Data));
            Assert.Equal(new Quantity(40), host.CurrentQuantity);

            // Slot 1 leaves through B into the next host's loose input A; the core slot stays.
            BridgePortHostData.AssignExtraProduct(9101, 1, coal, new Quantity(BridgePortHostData.CAPACITY));
            BridgePortHostData.GetExtraBuffer(9101, 1).StoreAsMuchAs(new Quantity(30));
            Port(host, 'B').ConnectTo(Port(receiver, 'A'));
            host.SimUpdate();
            Assert.Equal(Quantity.Zero, BridgePortHostData.GetExtraBuffer(9101, 1).Quantity);
            Assert.Equal(new Quantity(30), receiver.CurrentQuantity);
            Assert.Equal(new Quantity(40), host.CurrentQuantity);
            Assert.Equal(LogisticsControl.Disabled, host.LogisticsInputControl);

            BridgePortHostData.OnHostRemoved(9101);
            BridgePortHostData.OnHostRemoved(9102);
            Assert.Null(BridgePortHostData.GetAllExtraBuffers(9101));
        }

        [Fact]
        public void Extra_slots_stay_within_capacity_and_report_to_the_product_stats()
        {
            var pm = new ProductsManager(m_db);
            BridgePortHostData.SetProductsManager(pm);
            ProductProto coal = Product(Ids.Products.Coal);
            var buf = new BridgePortHostData.SecondaryBuffer(coal, new Quantity(200));

            Assert.Equal(new Quantity(30), buf.StoreAsMuchAs(new Quantity(230)));
            Assert.Equal(new Quantity(200), buf.RemoveAsMuchAs(new Quantity(500)));
            buf.StoreAsMuchAs(new Quantity(70));
            Assert.Equal(new Quantity(70), pm.GetStatsFor(coal).StoredAvailableQuantity);
            BridgePortHostData.SetProductsManager(null);
        }

        [Fact]
        public void Settings_of_a_save_come_back_when_the_save_is_loaded()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string configBefore = System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            ProductProto coal = Product(Ids.Products.Coal);
            BridgePortHostData.SetSaveName("Bridge save", m_db);
            BridgePortHostData.AssignExtraProduct(9201, 2, coal, new Quantity(200));
            BridgePortHostData.GetExtraBuffer(9201, 2).StoreAsMuchAs(new Quantity(120));
            BridgePortHostData.AssignProductToPort(9201, 'B', coal);
            BridgePortHostData.SetHostBinding(9201, 77);
            BridgePortHostData.SaveNow();

            BridgePortHostData.SetSaveName("Another save", m_db);
            Assert.Null(BridgePortHostData.GetExtraBuffer(9201, 2));
            BridgePortHostData.SetSaveName("Bridge save", m_db);

            Assert.Equal(new Quantity(120), BridgePortHostData.GetExtraBuffer(9201, 2).Quantity);
            Assert.Equal(new[] { coal }, BridgePortHostData.GetProductsForPort(9201, 'B').ToArray());
            Assert.Equal(77, BridgePortHostData.GetHostBinding(9201));
            Assert.Contains(Directory.GetFiles(dir, "bridge_port_host_ports.txt", SearchOption.AllDirectories),
                f => Path.GetFileName(Path.GetDirectoryName(f)) == "Bridge save");
            BridgePortHostData.OnHostRemoved(9201);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configBefore);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Storage_inspector_shows_the_host_slots_for_a_host_and_its_own_panels_for_other_storages()
        {
            Storage host = NewHost(9501, 0);
            var unit = new Storage(new EntityId(9502), m_db.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit));
            BridgePortHostData.AssignExtraProduct(9501, 2, Product(Ids.Products.Water), new Quantity(BridgePortHostData.CAPACITY));
            BridgePortHostData.GetExtraBuffer(9501, 2).StoreAsMuchAs(new Quantity(40));
            var inspector = new StorageInspector(new UiContext());
            var panel = new UnityEngine.UIElements.RuntimePanel(800, 600);
            panel.visualTree.Add(inspector.RootElement);
            var panels = inspector.Children.OfType<PanelWithHeader>().ToList();
            PanelWithHeader fluidOut = panels.Single(p => p.TitleText.Value == "Fluid output (D)");
            PanelWithHeader vanillaBar = panels.Single(p => p.Body.Children.OfType<BufferWithSlider>().Any());
            bool Shown(UiComponent c) => c.RootElement.resolvedStyle.display != DisplayStyle.None;

            inspector.Activate(host);
            panel.Update(0);
            Assert.True(Shown(fluidOut));
            Assert.False(Shown(vanillaBar));
            var bar = fluidOut.Body.Children.Single().Children.OfType<BufferWithSlider>().Single();
            Assert.Equal(new Quantity(40), bar.Quantity);

            inspector.Activate(unit);
            panel.Update(20);
            Assert.False(Shown(fluidOut));
            Assert.True(Shown(vanillaBar));
            BridgePortHostData.OnHostRemoved(9501);
        }

        [Fact]
        public void Markers_show_an_arrow_and_a_belt_or_fluid_letter_per_port_and_go_with_the_host()
        {
            var go = new GameObject("host view");
            var markers = go.AddComponent<BridgeHubPortMarkers>();
            markers.Entity = NewHost(9301, 40);

            MonoBehaviourRunner.RunFrame(1f);
            Assert.DoesNotContain(Object.FindObjectsOfType<TextMesh>(), t => t.name == "GPP_HubPortLabel");
            MonoBehaviourRunner.RunFrame(1f);

            string[] letters = Object.FindObjectsOfType<TextMesh>().Where(t => t.name == "GPP_HubPortLabel").Select(t => t.text).OrderBy(t => t).ToArray();
            Assert.Equal(new[] { "F", "F", "L", "L" }, letters);
            Assert.Equal(4, Object.FindObjectsOfType<GameObject>().Count(g => g.name == "GPP_HubPortArrow"));

            Object.Destroy(go);
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("GPP_HubPort"));
        }

        [Fact]
        public void Host_views_get_the_texturer_and_the_port_markers_and_other_storages_do_not()
        {
            BridgePortHostVisualPatch.Apply(new Harmony("tests.bridgehost.visual"));
            var factory = new Mafi.Unity.Entities.Static.StorageMbFactory(new Mafi.Unity.AssetsDb(Path.GetTempPath()));
            Storage host = NewHost(9401, 0);
            var unit = new Storage(new EntityId(9402), m_db.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit));

            EntityMb hostView = factory.Create(host);
            EntityMb unitView = factory.Create(unit);

            Assert.NotNull(hostView.GetComponent<BridgePortHostTexturer>());
            Assert.Same(host, hostView.GetComponent<BridgeHubPortMarkers>().Entity);
            Assert.Null(unitView.GetComponent<BridgePortHostTexturer>());
            Assert.Null(unitView.GetComponent<BridgeHubPortMarkers>());
            Object.Destroy(hostView.gameObject);
            Object.Destroy(unitView.gameObject);
        }

        [Fact]
        public void Texturer_puts_the_hub_texture_on_vertex_colour_meshes_but_not_on_the_icon()
        {
            BridgePortHostVisualPatch.SetModPath(Path.GetDirectoryName(typeof(BridgePortHostData).Assembly.Location));
            var go = new GameObject("host mesh");
            var body = new GameObject("body").AddComponent<MeshRenderer>();
            var icon = new GameObject("EntityIcon").AddComponent<MeshRenderer>();
            body.transform.SetParent(go.transform);
            icon.transform.SetParent(go.transform);
            body.sharedMaterial = new Material(Shader.Find("Custom/VertexColor"));
            icon.sharedMaterial = new Material(Shader.Find("Custom/VertexColor"));
            go.AddComponent<BridgePortHostTexturer>();

            MonoBehaviourRunner.RunFrame(0.02f);

            Assert.Equal("Standard", body.sharedMaterial.shader.name);
            Assert.NotNull(body.sharedMaterial.mainTexture);
            Assert.Equal("Custom/VertexColor", icon.sharedMaterial.shader.name);
            Object.Destroy(go);
        }

        [Fact]
        public void Vehicles_never_get_a_hosts_logistics_buffers_and_stale_hub_buffers_are_dropped()
        {
            BridgeHubVehicleAccess.ApplyPatches(new Harmony("tests.bridgehost.vehicles"));
            var registry = new VehicleBuffersRegistry();
            var entities = new EntitiesManager();
            Storage host = NewHost(0, 0), other = new Storage(new EntityId(0), m_db.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit));
            entities.AddEntity(host);
            entities.AddEntity(other);
            host.IsConstructed = true;
            var provider = new StaticPriorityProvider(BufferStrategy.Ignore);
            ProductProto coal = Product(Ids.Products.Coal);

            Assert.False(registry.TryRegisterInputBuffer(host, new LogisticsBuffer(new Quantity(10), coal), provider));
            Assert.True(registry.TryRegisterInputBuffer(host, new ProductBuffer(new Quantity(10), coal), provider));
            Assert.True(registry.TryRegisterInputBuffer(other, new LogisticsBuffer(new Quantity(10), coal), provider));

            BridgeHubVehicleAccess.Initialize(entities, registry);
            BridgeHubVehicleAccess.SimUpdate();
            Assert.Equal(new IStaticEntity[] { other }, registry.InputBuffers.Select(r => r.Entity).ToArray());
        }

        [Fact]
        public void Highlighter_highlights_the_reported_entrance_until_it_is_cleared()
        {
            var entities = new EntitiesManager();
            Storage entrance = NewHost(0, 60);
            entities.AddEntity(entrance);
            var renderer = new EntitiesRenderingManager();
            var loop = new GameLoopEvents();
            BridgeHubHighlighter.Initialize(renderer, entities, loop);

            BridgeHubHighlighter.ReportCandidate(entrance.Id.Value);
            loop.InvokeSyncUpdate(new GameTime(0.02f, 0f, 1));
            var highlight = Assert.Single(renderer.Highlights);
            Assert.Same(entrance, highlight.Entity);
            Assert.Equal(ColorRgba.Yellow, highlight.Color);

            BridgeHubHighlighter.ClearCandidate();
            loop.InvokeSyncUpdate(new GameTime(0.02f, 0f, 1));
            Assert.Empty(renderer.Highlights);

            // While a hub preview is live the candidate outlasts its expiry; removing the preview drops it.
            BridgeHubHighlighter.ApplyPatches(new Harmony("tests.bridgehost.highlighter"));
            var preview = new LayoutEntityPreview();
            preview.Initialize(m_hostProto);
            BridgeHubHighlighter.ReportCandidate(entrance.Id.Value);
            System.Threading.Thread.Sleep(300);
            loop.InvokeSyncUpdate(new GameTime(0.02f, 0f, 1));
            Assert.Single(renderer.Highlights);
            preview.DestroyAndReturnToPool();
            loop.InvokeSyncUpdate(new GameTime(0.02f, 0f, 1));
            Assert.Empty(renderer.Highlights);
            BridgeHubHighlighter.Initialize(null, null, null);
        }
    }
}
