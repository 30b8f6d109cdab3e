// Stand-in for the host's build menu (Mafi.Unity.Ui.Toolbar): the toolbar categories and buildable protos, each shown with its icon, and the proto popup shown on hover.
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Ui.ProtoPopups;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.Ui.Toolbar
{
    /// <summary>
    /// One item per toolbar category and per proto placed in a category, its icon asked of the
    /// assets by the proto's icon path. Hovering an item opens the popup describing its proto.
    /// </summary>
    public class BuildMenu : UiComponent
    {
        private readonly ProtosDb m_protosDb;
        private readonly UiRoot m_uiRoot;
        private readonly List<Item> m_items = new List<Item>();

        public BuildMenu(ProtosDb protosDb, AssetsDb assetsDb, UiRoot uiRoot)
        {
            m_protosDb = protosDb;
            m_uiRoot = uiRoot;
            foreach (ToolbarCategoryProto category in protosDb.All<ToolbarCategoryProto>())
                addItem(category, category.IconPath, assetsDb);
            foreach (LayoutEntityProto proto in protosDb.All<LayoutEntityProto>().Where(p => p.Graphics != null && p.Graphics.Categories.Length > 0))
                addItem(proto, proto.Graphics.IconPath, assetsDb);
            foreach (TransportProto proto in protosDb.All<TransportProto>().Where(p => p.Graphics != null && p.Graphics.Categories.Length > 0))
                addItem(proto, proto.Graphics.IconPath, assetsDb);
        }

        public IReadOnlyList<Item> Items => m_items;
        /// <summary>The popup of the proto last hovered; under the UI root once shown.</summary>
        public ProtoPopup Popup { get; } = new ProtoPopup();

        private void addItem(Proto proto, string iconPath, AssetsDb assetsDb)
        {
            var item = new Item(proto, string.IsNullOrEmpty(iconPath) ? null : assetsDb.GetSharedSprite(iconPath));
            item.RootElement.RegisterCallback<MouseEnterEvent>(_ => showPopup(proto));
            m_items.Add(item);
            Add(item);
        }

        /// <summary>The popup lists the trucks that can carry a product the proto stores.</summary>
        private void showPopup(Proto proto)
        {
            var stored = (proto as StorageProto)?.StorableProducts;
            Popup.SetSupportedTrucks(m_protosDb.All<TruckProto>()
                .Where(t => stored != null && stored.Any(t.CanCarry))
                .Cast<Proto>().ToList());
            if (Popup.Parent == null) m_uiRoot.AddComponent(Popup, UiLayer.FLOATERS);
        }

        /// <summary>A menu item: its proto and the icon shown as its background.</summary>
        public class Item : UiComponent
        {
            public Item(Proto proto, Sprite icon)
            {
                Proto = proto;
                Icon = icon;
                RootElement.style.backgroundImage = new StyleBackground(icon?.texture);
            }

            public Proto Proto { get; }
            public Sprite Icon { get; }
        }
    }
}
