// Stand-in for what a belt or pipe learns from the building port it is attached to (namespace Mafi.Core.Factory.Transports).
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Products;

namespace Mafi.Core.Factory.Transports
{
    public partial class Transport
    {
        /// <summary>The products the building port it was attached to says it passes; none until it is attached to one.</summary>
        public ImmutableArray<ProductProto> PortProducts { get; set; } = ImmutableArray<ProductProto>.Empty;
    }
}
