// Stand-in for the host game's truck attachments and the products a truck may carry (namespace Mafi.Core.Vehicles.Trucks).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;

namespace Mafi.Core.Vehicles.Trucks
{
    /// <summary>Something mounted on a truck's bed; it takes the products its filter allows.</summary>
    public partial class AttachmentProto
    {
        public AttachmentProto(Predicate<ProductProto> eligibleProductsFilter) { EligibleProductsFilter = eligibleProductsFilter; }
        public Predicate<ProductProto> EligibleProductsFilter;
    }

    /// <summary>A tank: carries fluids.</summary>
    public partial class TankAttachmentProto : AttachmentProto
    {
        public TankAttachmentProto(Predicate<ProductProto> eligibleProductsFilter) : base(eligibleProductsFilter) { }
    }

    public partial class TruckProto
    {
        private readonly Func<ProductProto, bool> m_productsFilter;

        /// <summary>A truck with attachments; it may carry the products of <paramref name="allProducts"/> that the filter allows.</summary>
        public TruckProto(Proto.ID id, Str strings, Option<FuelTankProto> fuelTank, Fix32 maxSpeed, string prefabPath, Quantity capacityBase,
            ImmutableArray<Vector3> productOffsets, ImmutableArray<AttachmentProto> attachments, Func<ProductProto, bool> productsFilter,
            IEnumerable<ProductProto> allProducts)
            : this(id, strings, fuelTank, maxSpeed, prefabPath, capacityBase, productOffsets)
        {
            Attachments = attachments;
            m_productsFilter = productsFilter;
            AllowedProducts = new Set<ProductProto>(allProducts.Where(productsFilter));
        }

        public ImmutableArray<AttachmentProto> Attachments { get; } = ImmutableArray<AttachmentProto>.Empty;
        public Set<ProductProto> AllowedProducts { get; } = new Set<ProductProto>();

        /// <summary>A truck made with a products filter carries its allowed products; one made without carries loose and unit products.</summary>
        public bool CanCarry(ProductProto product) =>
            m_productsFilter == null ? product is LooseProductProto || product is CountableProductProto : AllowedProducts.Contains(product);
    }
}
