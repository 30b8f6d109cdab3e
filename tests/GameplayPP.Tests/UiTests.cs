using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Unity.Camera;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GameplayPP.Tests
{
    public class UiTests
    {
        [Fact]
        public void SimpleHudDrag_moves_the_element_on_a_ctrl_drag_and_remembers_the_place()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gpp-ui-" + Guid.NewGuid().ToString("N"))).FullName);
            var panel = new RuntimePanel(1920, 1080);
            var el = new VisualElement();
            el.style.width = 300; el.style.height = 100;
            panel.visualTree.Add(el);
            new SimpleHudDrag(el, "hud", 50, 60);
            void Drag(float toX, float toY)
            {
                el.SendEvent(new PointerDownEvent { pointerId = 1, position = new Vector3(100, 100) });
                el.SendEvent(new PointerMoveEvent { pointerId = 1, position = new Vector3(toX, toY) });
                el.SendEvent(new PointerUpEvent { pointerId = 1, position = new Vector3(toX, toY) });
            }

            Drag(150, 130);   // no modifier held: not a drag
            Assert.Equal(0f, el.style.left.value);

            Input.SetKey(KeyCode.LeftControl, true);
            try
            {
                Drag(150, 130);
                Assert.Equal((50f, 30f), (el.style.left.value, el.style.top.value));
                Drag(5000, 100);  // clamped to the screen, 10 px overhang
                Assert.Equal(1920f - 300f + 10f, el.style.left.value);
            }
            finally { Input.SetKey(KeyCode.LeftControl, false); }

            var again = new VisualElement();
            new SimpleHudDrag(again, "hud", 0, 0);
            Assert.Equal((1630f, 30f), (again.style.left.value, again.style.top.value));
        }

        [Fact]
        public void MineTower_panels_start_collapsed_except_the_vehicle_assigner()
        {
            MineTowerPanelCollapsePatch.Apply(new Harmony("test.ui.minetower"));
            var inspector = new MineTowerInspector(new UiContext());

            PanelWithHeader[] panels = inspector.Children.OfType<PanelWithHeader>().ToArray();
            Assert.Equal(3, panels.Length);
            foreach (PanelWithHeader p in panels)
            {
                bool assigner = p.Body.Children.Any(c => c is VehicleAssignerUi);
                Assert.Equal(!assigner, p.IsCollapsed);
                Assert.Equal(assigner ? DisplayStyle.Flex : DisplayStyle.None, p.Body.RootElement.resolvedStyle.display);
            }
        }
        [Fact]
        public void BufferSlider_hover_is_blocked_outside_an_open_blocking_floater()
        {
            BufferSliderCompatPatch.Apply(new Harmony("test.ui.bufferslider"));
            var root = new UiRoot();
            var floater = new FloatingPanel.FloatingColumn { IsOpen = true, BlocksNewFloatersShownOnHover = true };
            var inside = new BufferSlider();
            floater.Add(inside);
            var outside = new BufferSlider();
            var column = new UiComponent();
            column.Add(outside);
            root.AddComponent(floater, UiLayer.TOOLBAR);
            root.AddComponent(column, UiLayer.TOOLBAR);

            inside.RootElement.SendEvent(new MouseEnterEvent());
            outside.RootElement.SendEvent(new MouseEnterEvent());

            Assert.True(inside.IsHoverInfoShown);
            Assert.False(outside.IsHoverInfoShown);
        }
        [Fact]
        public void ParkingHqHudOverlay_lists_the_snapshot_pans_on_click_and_hides_while_blocked()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gpp-ov-" + Guid.NewGuid().ToString("N"))).FullName);
            var db = new ProtosDb();
            new ProtoRegistrator(db).RegisterData<BaseData>();
            var em = new EntitiesManager();
            var hq = new Storage(EntityId.Invalid, db.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit));
            em.AddEntity(hq);
            var camera = new CameraController();
            var overlay = new ParkingHqHudOverlay(em, camera, typeof(CameraController).GetMethod("PanTo"));
            var center = new Tile2f(Fix32.FromInt(5), Fix32.FromInt(7));
            List<ParkingHQManager.ParkingHudRow> before = ParkingHQManager.s_hudSnapshot;
            try
            {
                ParkingHQManager.s_hudSnapshot = new List<ParkingHQManager.ParkingHudRow>();
                overlay.SetMenuBlocked(false);
                Assert.Equal(DisplayStyle.None, overlay.RootElement.resolvedStyle.display);   // no HQ: hidden

                ParkingHQManager.s_hudSnapshot = new List<ParkingHQManager.ParkingHudRow> {
                    new ParkingHQManager.ParkingHudRow { Id = hq.Id.Value, Title = "HQ A", Parked = 3, EffMax = 10, Center = center },
                    new ParkingHQManager.ParkingHudRow { Id = 999, Title = "Gone", Parked = 0, EffMax = 5, Center = default } };
                overlay.SetMenuBlocked(false);
                Assert.Equal(DisplayStyle.Flex, overlay.RootElement.resolvedStyle.display);
                var rows = overlay.RootElement[1].Children().Cast<UnityEngine.UIElements.Label>().ToArray();
                Assert.Equal(new[] { "HQ A   3/10", "Gone   0/5" }, rows.Select(r => r.text));

                rows[1].SendEvent(new ClickEvent());   // a demolished HQ is not panned to
                Assert.Equal(default(Tile2f), camera.Target);
                rows[0].SendEvent(new ClickEvent());
                Assert.Equal(center, camera.Target);

                overlay.SetMenuBlocked(true);
                Assert.Equal(DisplayStyle.None, overlay.RootElement.resolvedStyle.display);
            }
            finally { ParkingHQManager.s_hudSnapshot = before; }
        }
    }
}
