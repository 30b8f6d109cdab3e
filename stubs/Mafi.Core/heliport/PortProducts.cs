// Stand-in for the host game's port products resolver (Mafi.Core.Ports.Io): which products can pass a port of a building.
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Ports.Io
{
    /// <summary>The products a port passes: every product of the kind its shape carries.</summary>
    public partial class PortProductsResolver
    {
        private readonly ProtosDb m_protosDb;

        public PortProductsResolver(ProtosDb protosDb) { m_protosDb = protosDb; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ImmutableArray<ProductProto> GetPortProducts(IoPort port) => ProductsOf(port.ShapePrototype);

        /// <summary>The products of the proto's port named portName; none when it has no such port.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ImmutableArray<ProductProto> GetPortProducts(IStaticEntityProto proto, char portName)
        {
            IoPortTemplate template = (proto as ILayoutEntityProto)?.Layout.Ports.FirstOrDefault(p => p.Name == portName);
            return template == null ? ImmutableArray<ProductProto>.Empty : ProductsOf(template.Shape);
        }

        private ImmutableArray<ProductProto> ProductsOf(IoPortShapeProto shape) =>
            m_protosDb.All<ProductProto>().Where(p => shape != null && p.Type.Equals(shape.AllowedProductType)).ToImmutableArray();
    }
}
