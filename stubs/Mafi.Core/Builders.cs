// Stand-in for the host game's proto builders (ProtoRegistrator.StorageProtoBuilder, ResearchNodeProtoBuilder, MachineProtoBuilder, VehicleDepotProtoBuilder, LayoutParser) and the protos they build.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace Mafi.Core.Prototypes
{
    /// <summary>What every layout entity builder collects: texts, costs, toolbar categories, layout and graphics.</summary>
    public abstract partial class LayoutEntityBuilderState<TSelf> where TSelf : LayoutEntityBuilderState<TSelf>
    {
        protected readonly ProtoRegistrator Registrator;
        protected readonly Proto.ID Id;
        protected string Name;
        protected string DescShort;
        protected EntityCostsTpl CostsTpl = Costs.Build;
        protected Proto.ID[] Categories = new Proto.ID[0];
        protected EntityLayoutParams LayoutParams;
        protected string[] LayoutRows;
        protected string PrefabPath = "EMPTY";
        protected Option<string> CustomIconPath;

        protected LayoutEntityBuilderState(ProtoRegistrator registrator, string name, Proto.ID id)
        {
            Registrator = registrator;
            Name = name;
            Id = id;
        }

        private TSelf Self => (TSelf)this;
        public TSelf Description(string descShort, string translationComment = null) { DescShort = descShort; return Self; }
        public TSelf SetCost(EntityCostsTpl costs, bool notRead = true) { CostsTpl = costs; return Self; }
        public TSelf SetCategories(params Proto.ID[] categories) { Categories = categories; return Self; }
        public TSelf SetLayout(EntityLayoutParams layoutParams, params string[] rows) { LayoutParams = layoutParams; LayoutRows = rows; return Self; }
        public TSelf SetLayout(params string[] rows) => SetLayout(EntityLayoutParams.Default, rows);
        public TSelf SetPrefabPath(string prefabPath) { PrefabPath = prefabPath; return Self; }
        public TSelf SetCustomIconPath(string iconPath) { CustomIconPath = iconPath; return Self; }

        protected Proto.Str Strings => Proto.CreateStr(Id, Name, DescShort);
        protected EntityLayout ParseLayout() =>
            Registrator.LayoutParser.ParseLayoutOrThrow(LayoutParams, LayoutRows ?? throw new InvalidOperationException($"No layout set for '{Id}'."));
        protected EntityCosts BuildCosts() => CostsTpl.MapToEntityCosts(Registrator);

        protected LayoutEntityProto.Gfx BuildGfx()
        {
            ProtosDb db = Registrator.PrototypesDb;
            var entries = Categories.Select(c => new ToolbarEntryData(db.GetOrThrow<ToolbarCategoryProto>(c))).ToImmutableArray();
            return new LayoutEntityProto.Gfx(PrefabPath, CustomIconPath, entries);
        }
    }
}

namespace Mafi.Core.Mods
{
    public partial class ProtoRegistrator
    {
        private LayoutParser m_layoutParser;
        public LayoutParser LayoutParser => m_layoutParser ??= new LayoutParser(PrototypesDb);
        public StorageProtoBuilder StorageProtoBuilder => new StorageProtoBuilder(this);
        public ResearchNodeProtoBuilder ResearchNodeProtoBuilder => new ResearchNodeProtoBuilder(this);
        public MachineProtoBuilder MachineProtoBuilder => new MachineProtoBuilder(this);
        public VehicleDepotProtoBuilder VehicleDepotProtoBuilder => new VehicleDepotProtoBuilder(this);
    }
}

namespace Mafi.Core.Products
{
    /// <summary>The kind of a product (countable, loose, fluid, molten), by its proto class.</summary>
    public readonly partial struct ProductType : IEquatable<ProductType>
    {
        public readonly Type Type;
        public ProductType(Type type) { Type = type; }
        public bool Equals(ProductType other) => Type == other.Type;
        public override bool Equals(object obj) => obj is ProductType t && Equals(t);
        public override int GetHashCode() => Type?.GetHashCode() ?? 0;
        public override string ToString() => Type?.Name ?? "None";
    }

    public partial class ProductProto
    {
        /// <summary>Whether the product may be kept in storages.</summary>
        public bool IsStorable = true;
        public int Radioactivity { get; set; }
        /// <summary>The product's kind: its class right under ProductProto (a gas or a liquid is a fluid).</summary>
        public ProductType Type
        {
            get
            {
                System.Type kind = GetType();
                while (kind != typeof(ProductProto) && kind.BaseType != typeof(ProductProto)) kind = kind.BaseType;
                return new ProductType(kind);
            }
        }
    }

    public partial class CountableProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType(typeof(CountableProductProto));
        public CountableProductProto(Proto.ID id, Str strings) : base(id, strings) { }
    }

    public partial class LooseProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType(typeof(LooseProductProto));
        public LooseProductProto(Proto.ID id, Str strings) : base(id, strings) { }
    }

    public partial class FluidProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType(typeof(FluidProductProto));
        public FluidProductProto(Proto.ID id, Str strings) : base(id, strings) { }
    }

    public partial class MoltenProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType(typeof(MoltenProductProto));
        public MoltenProductProto(Proto.ID id, Str strings) : base(id, strings) { IsStorable = false; }
    }
}

namespace Mafi.Core.Buildings.Storages
{
    public readonly partial struct FluidIndicatorGfxParams
    {
        public readonly float Scale, Height, Speed;
        public FluidIndicatorGfxParams(float scale, float height, float speed) { Scale = scale; Height = height; Speed = speed; }
    }

    public readonly partial struct LoosePileTextureParams
    {
        public readonly float Scale;
        public LoosePileTextureParams(float scale) { Scale = scale; }
    }

    public partial class StorageProto : LayoutEntityProto
    {
        private Func<ProductProto, bool> m_productsFilter;

        public StorageProto(Proto.ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics, Quantity capacity,
            (Quantity Quantity, Duration TimeSpan)? transferLimit, Electricity powerConsumedForProductsExchange,
            ProductType? productType, Func<ProductProto, bool> productsFilter, IEnumerable<ProductProto> allProducts)
            : base(id, strings, layout, costs, graphics)
        {
            Capacity = capacity;
            TransferLimit = transferLimit;
            PowerConsumedForProductsExchange = powerConsumedForProductsExchange;
            ProductType = productType;
            m_productsFilter = productsFilter ?? (_ => true);
            StorableProducts = new Set<ProductProto>(allProducts.Where(IsProductSupported));
        }

        public Quantity Capacity { get; }
        /// <summary>None means no transfer limit.</summary>
        public (Quantity Quantity, Duration TimeSpan)? TransferLimit { get; }
        public Electricity PowerConsumedForProductsExchange { get; }
        /// <summary>The kind of product kept; none means any kind.</summary>
        public ProductType? ProductType { get; }
        public Set<ProductProto> StorableProducts { get; }
        public string FluidIndicatorPath { get; internal set; }
        public string PileGfxPath { get; internal set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsProductSupported(ProductProto product) =>
            product.IsStorable && (!ProductType.HasValue || ProductType.Value.Type.IsInstanceOfType(product)) && m_productsFilter(product);
    }

    public partial class StorageProtoBuilder
    {
        private readonly ProtoRegistrator m_registrator;
        public StorageProtoBuilder(ProtoRegistrator registrator) { m_registrator = registrator; }
        public State Start(string name, StaticEntityProto.ID id) => new State(m_registrator, name, id);

        public partial class State : LayoutEntityBuilderState<State>
        {
            private Func<ProductProto, bool> m_filter;
            private Quantity m_capacity;
            private (Quantity Quantity, Duration TimeSpan)? m_transferLimit = (new Quantity(1), Duration.FromTicks(1));
            private Electricity m_exchangePower;
            private string m_fluidIndicatorPath;
            private string m_pilePath;

            internal State(ProtoRegistrator registrator, string name, Proto.ID id) : base(registrator, name, id) { }

            public State SetProductsFilter(Func<ProductProto, bool> filter) { m_filter = filter; return this; }
            public State SetCapacity(int capacity) { m_capacity = new Quantity(capacity); return this; }
            public State SetNoTransferLimit() { m_transferLimit = null; return this; }
            public State SetTransferLimit((Quantity Quantity, Duration TimeSpan) limit) { m_transferLimit = limit; return this; }
            public State SetPowerConsumedForProductsExchange(Electricity power) { m_exchangePower = power; return this; }
            /// <summary>
            /// This stub keeps only liquidPath, in FluidIndicatorPath, and drops iconPath and the
            /// FluidIndicatorGfxParams, unlike the game's builder, which puts the fluid indicator's
            /// settings into the storage's graphics.
            /// </summary>
            public State SetFluidIndicatorGfxParams(string iconPath, string liquidPath, FluidIndicatorGfxParams p) { m_fluidIndicatorPath = liquidPath; return this; }
            /// <summary>
            /// This stub keeps only pilePath, in PileGfxPath, and drops materialPath and the
            /// LoosePileTextureParams, unlike the game's builder, which puts the pile's settings
            /// into the storage's graphics.
            /// </summary>
            public State SetPileGfxParams(string pilePath, string materialPath, LoosePileTextureParams p) { m_pilePath = pilePath; return this; }

            public StorageProto BuildAndAdd(ProductType? productType = null)
            {
                ProtosDb db = Registrator.PrototypesDb;
                var proto = new StorageProto(Id, Strings, ParseLayout(), BuildCosts(), BuildGfx(), m_capacity, m_transferLimit,
                    m_exchangePower, productType, m_filter, db.All<ProductProto>().ToList())
                {
                    FluidIndicatorPath = m_fluidIndicatorPath,
                    PileGfxPath = m_pilePath,
                };
                return db.Add(proto);
            }

            public StorageProto BuildAsFluidAndAdd() => BuildAndAdd(FluidProductProto.ProductType);
            public StorageProto BuildAsLooseAndAdd() => BuildAndAdd(LooseProductProto.ProductType);
        }
    }
}

namespace Mafi.Core.Factory.Machines
{
    public partial class MachineProto : LayoutEntityProto
    {
        public MachineProto(Proto.ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics, Electricity electricityConsumed, int buffersMultiplier)
            : base(id, strings, layout, costs, graphics)
        {
            ElectricityConsumed = electricityConsumed;
            BuffersMultiplier = buffersMultiplier;
        }

        public Electricity ElectricityConsumed { get; }
        public int BuffersMultiplier { get; }
        public List<Factory.Recipes.RecipeProto> Recipes { get; } = new List<Factory.Recipes.RecipeProto>();
    }

    public partial class MachineProtoBuilder
    {
        private readonly ProtoRegistrator m_registrator;
        public MachineProtoBuilder(ProtoRegistrator registrator) { m_registrator = registrator; }
        public State Start(string name, StaticEntityProto.ID id, string translationComment = null) => new State(m_registrator, name, id);

        public partial class State : LayoutEntityBuilderState<State>
        {
            private Electricity m_electricity;
            private int m_buffersMultiplier = 1;
            internal State(ProtoRegistrator registrator, string name, Proto.ID id) : base(registrator, name, id) { }
            public State SetElectricityConsumption(Electricity e) { m_electricity = e; return this; }
            public State SetBuffersMultiplier(int multiplier) { m_buffersMultiplier = multiplier; return this; }
            public MachineProto BuildAndAdd() =>
                Registrator.PrototypesDb.Add(new MachineProto(Id, Strings, ParseLayout(), BuildCosts(), BuildGfx(), m_electricity, m_buffersMultiplier));
        }
    }
}

namespace Mafi.Core.Buildings.VehicleDepots
{
    public partial class VehicleDepotProto : VehicleDepotBaseProto
    {
        private readonly List<Proto> m_buildable = new List<Proto>();

        public VehicleDepotProto(Proto.ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics) : base(id, strings, layout, costs, graphics) { }

        public Electricity ConsumedPower { get; internal set; }
        public Duration SpawnInterval { get; internal set; }
        public Duration DoorOpenCloseDuration { get; internal set; }
        public (RelTile2f From, RelTile2f To) SpawnTiles { get => (SpawnPosition, SpawnDriveTargetPosition); internal set => (SpawnPosition, SpawnDriveTargetPosition) = value; }
        public (RelTile2f From, RelTile2f To) DespawnTiles { get => (DespawnDriveTargetPosition, DespawnPosition); internal set => (DespawnDriveTargetPosition, DespawnPosition) = value; }
        public IReadOnlyList<Proto> BuildableEntities => m_buildable;

        public void AddBuildableEntity(Proto vehicleProto) => m_buildable.Add(vehicleProto);
    }

    public partial class VehicleDepotProtoBuilder
    {
        private readonly ProtoRegistrator m_registrator;
        public VehicleDepotProtoBuilder(ProtoRegistrator registrator) { m_registrator = registrator; }
        public State Start(string name, StaticEntityProto.ID id) => new State(m_registrator, name, id);

        public partial class State : LayoutEntityBuilderState<State>
        {
            private Electricity m_power;
            private Duration m_spawnInterval, m_doorDuration;
            private (RelTile2f, RelTile2f) m_spawn, m_despawn;
            internal State(ProtoRegistrator registrator, string name, Proto.ID id) : base(registrator, name, id) { }
            public State SetConsumedPower(Electricity power) { m_power = power; return this; }
            public State SetSpawnInterval(Duration d) { m_spawnInterval = d; return this; }
            public State SetDoorOpenCloseDuration(Duration d) { m_doorDuration = d; return this; }
            public State SetSpawnTiles(RelTile2f from, RelTile2f to) { m_spawn = (from, to); return this; }
            public State SetDespawnTiles(RelTile2f from, RelTile2f to) { m_despawn = (from, to); return this; }
            public VehicleDepotProto BuildAndAdd() => Registrator.PrototypesDb.Add(new VehicleDepotProto(Id, Strings, ParseLayout(), BuildCosts(), BuildGfx())
            {
                ConsumedPower = m_power,
                SpawnInterval = m_spawnInterval,
                DoorOpenCloseDuration = m_doorDuration,
                SpawnTiles = m_spawn,
                DespawnTiles = m_despawn,
            });
        }
    }
}

namespace Mafi.Core.Research
{
    public partial class ResearchNodeProto
    {
        private readonly List<ResearchNodeProto> m_parents = new List<ResearchNodeProto>();
        private readonly List<(Proto.ID id, bool hideInUi)> m_unlocks = new List<(Proto.ID, bool)>();

        public int Cost { get; internal set; }
        public Vector2i GridPosition { get; set; }
        public IReadOnlyList<ResearchNodeProto> Parents => m_parents;
        public IEnumerable<Proto.ID> UnlockedProtoIds => m_unlocks.Select(u => u.id);

        public void AddProtoToUnlock(Proto proto, bool hideInUi) => m_unlocks.Add((proto.Id, hideInUi));
        internal void AddParent(ResearchNodeProto parent) => m_parents.Add(parent);
        internal void AddUnlock(Proto.ID id) => m_unlocks.Add((id, false));
    }

    public partial class ResearchNodeProtoBuilder
    {
        private readonly ProtoRegistrator m_registrator;
        public ResearchNodeProtoBuilder(ProtoRegistrator registrator) { m_registrator = registrator; }

        public State Start(string name, ResearchNodeProto.ID id, int cost, string translationComment = null) => new State(m_registrator, name, id, cost);

        public partial class State
        {
            private readonly ProtoRegistrator m_registrator;
            private readonly ResearchNodeProto.ID m_id;
            private readonly string m_name;
            private readonly int m_cost;
            private string m_desc;
            private Vector2i m_grid;
            private readonly List<ResearchNodeProto> m_parents = new List<ResearchNodeProto>();
            private readonly List<Proto.ID> m_unlocks = new List<Proto.ID>();

            internal State(ProtoRegistrator registrator, string name, ResearchNodeProto.ID id, int cost)
            {
                m_registrator = registrator;
                m_name = name;
                m_id = id;
                m_cost = cost;
            }

            public State Description(string desc, string translationComment = null) { m_desc = desc; return this; }
            public State SetGridPosition(Vector2i position) { m_grid = position; return this; }
            public State AddParents(params ResearchNodeProto[] parents) { m_parents.AddRange(parents); return this; }
            public State AddLayoutEntityToUnlock(StaticEntityProto.ID id) { m_unlocks.Add(id); return this; }
            public State AddMachineToUnlock(StaticEntityProto.ID id) { m_unlocks.Add(id); return this; }
            public State AddTransportToUnlock(StaticEntityProto.ID id) { m_unlocks.Add(id); return this; }
            public State AddRecipeToUnlock(Factory.Recipes.RecipeProto.ID id) { m_unlocks.Add(id); return this; }

            /// <summary>Every unlocked proto must already be registered.</summary>
            public ResearchNodeProto BuildAndAdd()
            {
                ProtosDb db = m_registrator.PrototypesDb;
                var node = new ResearchNodeProto(m_id, Proto.CreateStr(m_id, m_name, m_desc)) { Cost = m_cost, GridPosition = m_grid };
                foreach (ResearchNodeProto p in m_parents) node.AddParent(p);
                foreach (Proto.ID id in m_unlocks)
                {
                    db.GetOrThrow<Proto>(id);
                    node.AddUnlock(id);
                }
                return db.Add(node);
            }
        }
    }
}
