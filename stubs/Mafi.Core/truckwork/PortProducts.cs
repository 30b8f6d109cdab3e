// Stand-in for what a belt or pipe learns from the building ports it is attached to (namespace Mafi.Core.Factory.Transports).
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;

namespace Mafi.Core.Factory.Transports
{
    public partial class Transport
    {
        private readonly Dictionary<char, ImmutableArray<ProductProto>> m_portProducts = new Dictionary<char, ImmutableArray<ProductProto>>();

        /// <summary>The products that the building ports its ends are joined to say they pass, end A's first; none while no end is joined to one.</summary>
        public ImmutableArray<ProductProto> PortProducts =>
            Ports.Where(end => end.IsConnected && m_portProducts.ContainsKey(end.Name)).SelectMany(end => m_portProducts[end.Name]).Distinct().ToImmutableArray();

        /// <summary>Keeps what the building port joined to the end says it passes.</summary>
        public void SetPortProducts(IoPort end, ImmutableArray<ProductProto> products) => m_portProducts[end.Name] = products;
    }
}
