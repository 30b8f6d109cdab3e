// Stand-in for the host game's saving and loading of the goods on a belt or pipe: each item with the waypoint it is at.
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Products;

namespace Mafi.Core.Factory.Transports
{
    public partial class Transport
    {
        /// <summary>The items on it, head first, each with the waypoint it is at; what a save keeps.</summary>
        public IEnumerable<(ProductProto Product, Quantity Quantity, int Waypoint)> TransportedProducts =>
            m_products.Select(p => (m_productsManager.SlimIdManager.ResolveOrPhantom(p.SlimId), p.Quantity, p.TrajectoryIndexRelative + ProductsIndexBase)).ToList();

        /// <summary>A saved item put back at its waypoint, behind the items put back before it.</summary>
        public void LoadTransportedProduct(ProductProto product, Quantity quantity, int waypoint) =>
            m_products.Enqueue(new TransportedProductMutable(product.SlimId, (short)(waypoint - ProductsIndexBase), quantity, 0, 0));
    }
}
