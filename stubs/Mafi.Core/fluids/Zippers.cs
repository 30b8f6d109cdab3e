// Stand-in for the host game's zippers (namespace Mafi.Core.Factory.Zippers): buildings that merge and split flows through their ports.
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Factory.Zippers
{
    public partial class ZipperProto : LayoutEntityProto
    {
        public ZipperProto(ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics) : base(id, strings, layout, costs, graphics) { }
    }

    public partial class Zipper : StaticEntity
    {
        public Zipper(EntityId id, ZipperProto proto) : base(id, proto) { }
        public new ZipperProto Prototype => (ZipperProto)base.Prototype;
    }
}
