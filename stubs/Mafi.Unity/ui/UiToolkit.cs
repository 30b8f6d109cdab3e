// Stand-in for the host's UI toolkit (Mafi.Unity.UiToolkit*): the UI root and its layers, components wrapping visual elements, rows, header panels and floaters.
using System;
using System.Collections.Generic;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit
{
    /// <summary>A layer of the UI root; layers stack by Order.</summary>
    public sealed partial class UiLayer
    {
        public readonly string Name;
        public readonly int Order;
        public UiLayer(string name, int order) { Name = name; Order = order; }
        /// <summary>Full-screen menus (the pause and game menus).</summary>
        public static readonly UiLayer MENUS = new UiLayer("Menus", 0);
        public static readonly UiLayer INSPECTORS = new UiLayer("Inspectors", 50);
        public static readonly UiLayer TOOLBAR = new UiLayer("Toolbar", 100);
        /// <summary>Floating columns and popups, over everything else.</summary>
        public static readonly UiLayer FLOATERS = new UiLayer("Floaters", 200);
    }

    /// <summary>Holds one full-screen container per layer in a screen-sized panel.</summary>
    public partial class UiRoot
    {
        private readonly Dictionary<UiLayer, UiComponent> m_containers = new Dictionary<UiLayer, UiComponent>();
        private readonly List<UiComponent> m_floaters = new List<UiComponent>();
        public RuntimePanel Panel { get; }

        public UiRoot() { Panel = new RuntimePanel(Screen.width, Screen.height); }

        /// <summary>Every floating column added to the root.</summary>
        public IEnumerable<UiComponent> AllFloaters => m_floaters;

        public void AddComponent(UiComponent component, UiLayer layer)
        {
            if (!m_containers.TryGetValue(layer, out UiComponent container))
            {
                container = new UiComponent();
                container.RootElement.name = layer.Name;
                container.RootElement.style.width = Panel.visualTree.style.width.value;
                container.RootElement.style.height = Panel.visualTree.style.height.value;
                container.m_root = this;
                m_containers[layer] = container;
                Panel.visualTree.Add(container.RootElement);
            }
            container.Add(component);
            if (component is FloatingPanel.FloatingColumn)
                m_floaters.Add(component);
        }
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    /// <summary>A UI component: wraps one visual element and keeps its child components.</summary>
    public partial class UiComponent
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();
        internal UiRoot m_root;
        public VisualElement RootElement { get; }
        public UiComponent Parent { get; private set; }
        public IReadOnlyList<UiComponent> Children => m_children;

        public UiComponent() : this(new VisualElement()) { }
        public UiComponent(VisualElement rootElement) { RootElement = rootElement; }

        /// <summary>The UI root this component is under, through its parents.</summary>
        protected Option<UiRoot> Root
        {
            get
            {
                UiComponent c = this;
                while (c.Parent != null) c = c.Parent;
                return c.m_root;
            }
        }

        public void Add(params UiComponent[] children)
        {
            foreach (UiComponent child in children)
            {
                if (child == null) continue;
                child.Parent?.Remove(child);
                m_children.Add(child);
                child.Parent = this;
                RootElement.Add(child.RootElement);
            }
        }

        public void Remove(UiComponent child)
        {
            if (!m_children.Remove(child)) return;
            child.Parent = null;
            RootElement.Remove(child.RootElement);
        }

        public void Clear()
        {
            foreach (UiComponent child in m_children.ToArray()) Remove(child);
        }

        /// <summary>The nearest ancestor (not this one) that matches.</summary>
        public bool TryGetClosestParent<T>(Func<T, bool> predicate, out T parent) where T : UiComponent
        {
            for (UiComponent c = Parent; c != null; c = c.Parent)
            {
                if (c is T t && predicate(t)) { parent = t; return true; }
            }
            parent = null;
            return false;
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public partial class Row : UiComponent
    {
        public Row Wrap(bool wrap = true)
        {
            RootElement.style.flexWrap = wrap ? UnityEngine.UIElements.Wrap.Wrap : UnityEngine.UIElements.Wrap.NoWrap;
            return this;
        }
    }

    /// <summary>A titled panel whose body (its children) is hidden while collapsed; a click on its header collapses or expands it.</summary>
    public partial class PanelWithHeader : UiComponent
    {
        private readonly List<Action<bool>> m_onCollapsed = new List<Action<bool>>();
        public UiComponent Header { get; } = new UiComponent();
        public UiComponent Body { get; } = new UiComponent();
        public LocStrFormatted TitleText { get; private set; }
        public bool IsCollapsed { get; private set; }

        public PanelWithHeader(params UiComponent[] children)
        {
            base.Add(Header, Body);
            Body.Add(children);
            Header.RootElement.RegisterCallback<ClickEvent>(_ => Collapsed(!IsCollapsed));
        }

        public PanelWithHeader Title(LocStrFormatted title) { TitleText = title; return this; }

        public PanelWithHeader Collapsed(bool isCollapsed)
        {
            if (IsCollapsed == isCollapsed) return this;
            IsCollapsed = isCollapsed;
            Body.RootElement.style.display = isCollapsed ? DisplayStyle.None : DisplayStyle.Flex;
            foreach (Action<bool> a in m_onCollapsed.ToArray()) a(isCollapsed);
            return this;
        }

        public PanelWithHeader OnCollapsedChanged(Action<bool> callback) { m_onCollapsed.Add(callback); return this; }
    }

    public partial class FloatingPanel : UiComponent
    {
        /// <summary>A floating column; while open and blocking, hover-shown floaters stay closed outside it.</summary>
        public partial class FloatingColumn : UiComponent
        {
            public bool IsOpen { get; set; }
            public bool BlocksNewFloatersShownOnHover { get; set; }
        }
    }
}
