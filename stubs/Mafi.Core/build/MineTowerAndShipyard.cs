// Stand-in for the base game's mine tower (Mafi.Core.Buildings.Mine) and shipyard (Mafi.Core.Buildings.Shipyard): the tower whose inspector the mod changes, and the shipyard that takes products stored into it.
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Buildings.Mine
{
    public partial class MineTowerProto : LayoutEntityProto
    {
        public MineTowerProto(ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics) : base(id, strings, layout, costs, graphics) { }
    }

    public partial class MineTower : StaticEntity
    {
        public MineTower(EntityId id, MineTowerProto proto) : base(id, proto) { }
    }
}

namespace Mafi.Core.Buildings.Shipyard
{
    public partial class ShipyardProto : LayoutEntityProto
    {
        public ShipyardProto(ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics) : base(id, strings, layout, costs, graphics) { }
    }

    /// <summary>The shipyard keeps the cargo stored into it, by product.</summary>
    public partial class Shipyard : StaticEntity
    {
        private readonly Dict<ProductProto, Quantity> m_cargo = new Dict<ProductProto, Quantity>();

        public Shipyard(EntityId id, ShipyardProto proto) : base(id, proto) { }

        public Quantity StoredQuantityOf(ProductProto product) => m_cargo.TryGetValue(product, out Quantity q) ? q : Quantity.Zero;

        public void StoreProduct(ProductQuantity pq) => m_cargo[pq.Product] = StoredQuantityOf(pq.Product) + pq.Quantity;
    }
}
