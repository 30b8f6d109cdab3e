// Stand-in for the host game's entity costs, maintenance costs, toolbar entries and the few tile types the transport protos take.
using Mafi.Core.Economy;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi
{
    public readonly partial struct ThicknessTilesF
    {
        public readonly Fix32 Value;
        public ThicknessTilesF(Fix32 value) { Value = value; }
    }
}

namespace Mafi.Core.Terrain
{
    public partial class TerrainTileSurfaceProto : Proto
    {
        public TerrainTileSurfaceProto(ID id, Str strings) : base(id, strings) { }
    }
}

namespace Mafi.Core.Maintenance
{
    public readonly partial struct MaintenanceCosts
    {
        public readonly ProductProto Product;
        public readonly Fix32 MaintenancePerMonth;
        public readonly Duration MaxMaintenanceDuration;
        public readonly Percent InitialMaintenance;
        public MaintenanceCosts(ProductProto product, Fix32 maintenancePerMonth, Duration maxMaintenanceDuration, Percent initialMaintenance)
        {
            Product = product;
            MaintenancePerMonth = maintenancePerMonth;
            MaxMaintenanceDuration = maxMaintenanceDuration;
            InitialMaintenance = initialMaintenance;
        }
    }
}

namespace Mafi.Core.Prototypes
{
    using Mafi.Core.Maintenance;

    public partial class EntityCosts
    {
        public EntityCosts(AssetValue baseConstructionCost, int defaultPriority, int workers, MaintenanceCosts maintenance)
        {
            BaseConstructionCost = baseConstructionCost;
            DefaultPriority = defaultPriority;
            Workers = workers;
            Maintenance = maintenance;
        }

        public AssetValue BaseConstructionCost { get; }
        public int DefaultPriority { get; }
        public int Workers { get; }
        public MaintenanceCosts Maintenance { get; }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    /// <summary>Where a buildable proto shows in the toolbar.</summary>
    public readonly partial struct ToolbarEntryData
    {
        public readonly ToolbarCategoryProto Category;
        public readonly bool HideInToolbar;
        public readonly int? Order;
        public ToolbarEntryData(ToolbarCategoryProto category, bool hideInToolbar, int? order)
        {
            Category = category;
            HideInToolbar = hideInToolbar;
            Order = order;
        }
    }
}
