// Stand-in for the host game's machines at work (Mafi.Core.Factory.Machines): ports that take recipe inputs, recipes run when their inputs suffice, outputs sent out through their ports.
using System.Linq;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;

namespace Mafi.Core.Factory.Machines
{
    /// <summary>
    /// A machine placed in the world. Each product a recipe takes comes in through the port the
    /// recipe names for it; a recipe starts when all its inputs are in and its outputs have room,
    /// runs for its duration, then its outputs wait in output buffers and leave through their ports.
    /// </summary>
    public partial class Machine : IEntityWithPorts
    {
        private readonly Dict<ProductProto, Quantity> m_outputs = new Dict<ProductProto, Quantity>();
        private RecipeProto m_currentRecipe;
        private int m_stepsLeft;

        public Machine(EntityId id, MachineProto proto, Tile3i centerTile, Direction90 rotation = default) : this(id, proto)
        {
            Ports = PlaceLayout(proto, centerTile, this, rotation);
        }

        public ImmutableArray<IoPort> Ports { get; } = ImmutableArray<IoPort>.Empty;

        public Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortData sourcePort)
        {
            IoPort port = Ports.FirstOrDefault(p => p.Data == sourcePort);
            bool takes = port != null && Prototype.Recipes.Any(r => r.AllInputs.Any(i => i.Product == pq.Product && i.Port == port.Name.ToString()));
            return takes && tryGetInputBuffer(pq.Product, out MachineInputBuffer buffer) ? buffer.StoreAsMuchAs(pq.Quantity) : pq.Quantity;
        }

        /// <summary>One simulation step: the recipe runs on (or a new one starts), then the outputs are sent.</summary>
        public void SimUpdate()
        {
            if (m_currentRecipe != null && --m_stepsLeft <= 0)
            {
                foreach (RecipeOutput output in m_currentRecipe.AllOutputs) m_outputs[output.Product] = OutputQuantity(output.Product) + output.Quantity;
                m_currentRecipe = null;
            }
            if (m_currentRecipe == null && IsEnabled)
            {
                m_currentRecipe = Prototype.Recipes.FirstOrDefault(CanStart);
                if (m_currentRecipe != null)
                {
                    foreach (RecipeInput input in m_currentRecipe.AllInputs) m_inputBuffers[input.Product].Remove(input.Quantity);
                    m_stepsLeft = m_currentRecipe.Duration.Ticks;
                }
            }
            foreach (IoPort port in Ports)
            {
                if (!port.IsConnectedAsOutput) continue;
                foreach (ProductProto product in m_outputs.Keys.ToList())
                    if (m_outputs[product].IsPositive && Prototype.Recipes.Any(r => r.AllOutputs.Any(o => o.Product == product && o.Port == port.Name.ToString())))
                        m_outputs[product] = port.Data.SendAsMuchAs(product.WithQuantity(m_outputs[product]));
            }
        }

        private Quantity OutputQuantity(ProductProto product) => m_outputs.TryGetValue(product, out Quantity q) ? q : Quantity.Zero;

        private bool CanStart(RecipeProto recipe) =>
            recipe.AllInputs.All(i => m_inputBuffers.TryGetValue(i.Product, out MachineInputBuffer b) && b.Quantity >= i.Quantity)
            && recipe.AllOutputs.All(o => OutputQuantity(o.Product) + o.Quantity <= o.Quantity * Prototype.BuffersMultiplier);

        public partial class MachineInputBuffer
        {
            internal void Remove(Quantity quantity) => Quantity -= quantity;
        }
    }
}
