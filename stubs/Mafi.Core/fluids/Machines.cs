// Stand-in for the host game's machines (namespace Mafi.Core.Factory.Machines) and recipe inputs: a machine keeps one input buffer per product its recipes take.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Products;

namespace Mafi.Core.Factory.Recipes
{
    public partial class RecipeInput
    {
        public RecipeInput(ProductProto product, Quantity quantity, char portName)
        {
            Product = product;
            Quantity = quantity;
            PortName = portName;
        }

        public ProductProto Product { get; }
        public Quantity Quantity { get; }
        public char PortName { get; }
    }

    public partial class RecipeProto
    {
        public Lyst<RecipeInput> AllInputs { get; } = new Lyst<RecipeInput>();
    }
}

namespace Mafi.Core.Factory.Machines
{
    public partial class MachineProto
    {
        /// <summary>An input buffer holds this many times the recipe's input quantity.</summary>
        public int BuffersMultiplier { get; set; } = 1;
    }

    public partial class Machine : StaticEntity
    {
        private readonly Dict<ProductProto, MachineInputBuffer> m_inputBuffers = new Dict<ProductProto, MachineInputBuffer>();

        public Machine(EntityId id, MachineProto proto) : base(id, proto)
        {
            foreach (RecipeProto recipe in proto.Recipes)
                foreach (RecipeInput input in recipe.AllInputs)
                {
                    Quantity capacity = input.Quantity * proto.BuffersMultiplier;
                    if (m_inputBuffers.TryGetValue(input.Product, out MachineInputBuffer buf)) buf.Capacity = buf.Capacity.Max(capacity);
                    else m_inputBuffers[input.Product] = new MachineInputBuffer(input.Product, capacity);
                }
        }

        public new MachineProto Prototype => (MachineProto)base.Prototype;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool tryGetInputBuffer(ProductProto product, out MachineInputBuffer buffer) => m_inputBuffers.TryGetValue(product, out buffer);

        public partial class MachineInputBuffer
        {
            public MachineInputBuffer(ProductProto product, Quantity capacity)
            {
                Product = product;
                Capacity = capacity;
            }

            public ProductProto Product { get; }
            public Quantity Capacity { get; internal set; }
            public Quantity Quantity { get; private set; }

            /// <summary>Stores within the capacity; returns what did not fit.</summary>
            public Quantity StoreAsMuchAs(Quantity quantity)
            {
                Quantity stored = quantity.Min(Capacity - Quantity).Max(Quantity.Zero);
                Quantity += stored;
                return quantity - stored;
            }

        }
    }
}
