using System;
using System.IO;
using System.Linq;
using HarmonyLib;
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
    }
}
