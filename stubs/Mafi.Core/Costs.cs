// Stand-in for the host game's building costs (Mafi.Core.Prototypes.EntityCosts, Mafi.Core.Economy.AssetValue, Mafi.Core.Maintenance.MaintenanceCosts, Mafi.Core.ProductQuantity) and the base game's cost builder (Mafi.Base.Costs).
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Economy;
using Mafi.Core.Maintenance;
using Mafi.Core.Mods;
using Mafi.Core.Products;

namespace Mafi.Core
{
    public readonly partial struct ProductQuantity
    {
        /// <summary>
        /// EntityCostsTpl collects product-id and quantity pairs through chained calls, along with
        /// a priority that defaults to 5 and a number of workers. MapToEntityCosts looks up each id
        /// in the registrator's ProtosDb, where GetOrThrow fails on an unknown id. It then builds
        /// an EntityCosts, and any maintenance it adds has zero breakdown duration and zero chance.
        /// AssetValue addition merges both product lists and sums the quantities of each product in
        /// first-seen order. For example, 2 Steel plus 3 Steel and 1 Electronics gives 5 Steel and
        /// 1 Electronics.
        /// </summary>
        public readonly ProductProto Product;
        public readonly Quantity Quantity;
        public ProductQuantity(ProductProto product, Quantity quantity) { Product = product; Quantity = quantity; }
        public bool IsEmpty => Product == null || Quantity.IsZero;
        public override string ToString() => $"{Quantity} {Product?.Id.Value}";
    }
}

namespace Mafi.Core.Economy
{
    /// <summary>A set of products with their quantities.</summary>
    public readonly partial struct AssetValue
    {
        public readonly ImmutableArray<ProductQuantity> Products;
        public AssetValue(ImmutableArray<ProductQuantity> products) { Products = products; }
        public static readonly AssetValue Empty = new AssetValue(ImmutableArray<ProductQuantity>.Empty);
        public bool IsEmpty => Products.IsEmpty;
        public AssetValue Mul(int factor) => new AssetValue(Products.Map(p => new ProductQuantity(p.Product, p.Quantity * factor)));
        public static AssetValue operator +(AssetValue a, AssetValue b)
        {
            var sum = new Dictionary<ProductProto, int>();
            var order = new List<ProductProto>();
            foreach (ProductQuantity pq in a.Products.Concat(b.Products))
            {
                if (!sum.ContainsKey(pq.Product)) { sum[pq.Product] = 0; order.Add(pq.Product); }
                sum[pq.Product] += pq.Quantity.Value;
            }
            return new AssetValue(order.Select(p => new ProductQuantity(p, new Quantity(sum[p]))).ToImmutableArray());
        }
    }
}

namespace Mafi.Core.Maintenance
{
    public readonly partial struct MaintenanceCosts
    {
        public readonly ProductProto Product;
        public readonly Fix32 MaintenancePerMonth;
        public readonly Duration MaxBreakdownDuration;
        public readonly Percent BreakdownChance;
        public MaintenanceCosts(ProductProto product, Fix32 maintenancePerMonth, Duration maxBreakdownDuration, Percent breakdownChance)
        {
            Product = product;
            MaintenancePerMonth = maintenancePerMonth;
            MaxBreakdownDuration = maxBreakdownDuration;
            BreakdownChance = breakdownChance;
        }
        public bool IsZero => Product == null || MaintenancePerMonth.IsZero;
    }
}

namespace Mafi.Core.Prototypes
{
    public partial class EntityCosts
    {
        public EntityCosts(AssetValue baseConstructionCost, int defaultPriority, int workers, MaintenanceCosts maintenance)
        {
            BaseConstructionCost = baseConstructionCost;
            DefaultPriority = defaultPriority;
            Workers = workers;
            Maintenance = maintenance;
        }

        public static readonly EntityCosts None = new EntityCosts(AssetValue.Empty, 0, 0, default);
        public AssetValue BaseConstructionCost { get; }
        public int DefaultPriority { get; }
        public int Workers { get; }
        public MaintenanceCosts Maintenance { get; }
    }
}

namespace Mafi.Base
{
    using Mafi.Core.Prototypes;

    /// <summary>Costs written with product ids; turned into product costs against the ProtosDb when the proto is built.</summary>
    public partial class EntityCostsTpl
    {
        internal readonly List<(ProductProto.ID product, int quantity)> Products = new List<(ProductProto.ID, int)>();
        internal int PriorityValue = 5;
        internal int WorkersValue;
        internal (ProductProto.ID product, Fix32 perMonth)? MaintenanceValue;

        public EntityCostsTpl Priority(int priority) { PriorityValue = priority; return this; }
        public EntityCostsTpl Workers(int workers) { WorkersValue = workers; return this; }

        public EntityCosts MapToEntityCosts(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            var value = new AssetValue(Products.Select(p => new ProductQuantity(db.GetOrThrow<ProductProto>(p.product), new Quantity(p.quantity))).ToImmutableArray());
            MaintenanceCosts maintenance = MaintenanceValue.HasValue
                ? new MaintenanceCosts(db.GetOrThrow<ProductProto>(MaintenanceValue.Value.product), MaintenanceValue.Value.perMonth, Duration.Zero, Percent.Zero)
                : default;
            return new EntityCosts(value, PriorityValue, WorkersValue, maintenance);
        }
    }

    public static partial class Costs
    {
        /// <summary>A fresh cost template each time.</summary>
        public static EntityCostsTpl Build => new EntityCostsTpl();
    }

    public static partial class EntityCostsBuilderExtensions
    {
        public static EntityCostsTpl Product(this EntityCostsTpl c, int quantity, ProductProto.ID product) { c.Products.Add((product, quantity)); return c; }
        public static EntityCostsTpl CP(this EntityCostsTpl c, int q) => c.Product(q, Ids.Products.ConstructionParts);
        public static EntityCostsTpl CP2(this EntityCostsTpl c, int q) => c.Product(q, Ids.Products.ConstructionParts2);
        public static EntityCostsTpl CP3(this EntityCostsTpl c, int q) => c.Product(q, Ids.Products.ConstructionParts3);
        public static EntityCostsTpl CP4(this EntityCostsTpl c, int q) => c.Product(q, Ids.Products.ConstructionParts4);
        public static EntityCostsTpl Steel(this EntityCostsTpl c, int q) => c.Product(q, Ids.Products.Steel);
        public static EntityCostsTpl Electronics(this EntityCostsTpl c, int q) => c.Product(q, Ids.Products.Electronics);
        public static EntityCostsTpl Electronics2(this EntityCostsTpl c, int q) => c.Product(q, Ids.Products.Electronics2);
        public static EntityCostsTpl MaintenanceT1(this EntityCostsTpl c, int perMonth) { c.MaintenanceValue = (Ids.Products.MaintenanceT1, Fix32.FromInt(perMonth)); return c; }
    }
}
