// Stand-in for the host game's machines (Mafi.Core.Factory.Machines) and recipe inputs and outputs with their builder calls: a machine keeps one input buffer per product its recipes take.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Products;

namespace Mafi.Core.Factory.Recipes
{
    /// <summary>A product a recipe takes, and the name of the machine's port it comes in through.</summary>
    public partial record RecipeInput(ProductProto Product, Quantity Quantity, string Port);

    /// <summary>A product a recipe makes, and the name of the machine's port it leaves through.</summary>
    public partial record RecipeOutput(ProductProto Product, Quantity Quantity, string Port);

    public partial class RecipeProto
    {
        public Lyst<RecipeInput> AllInputs { get; } = new Lyst<RecipeInput>();
        public Lyst<RecipeOutput> AllOutputs { get; } = new Lyst<RecipeOutput>();
    }

    public partial class RecipeProtoBuilder
    {
        public partial class State
        {
            internal readonly List<(int quantity, ProductProto.ID product, string port, bool isInput)> Products = new List<(int, ProductProto.ID, string, bool)>();

            partial void Fill(RecipeProto proto)
            {
                foreach (var p in Products)
                {
                    ProductProto product = m_registrator.PrototypesDb.GetOrThrow<ProductProto>(p.product);
                    if (p.isInput) proto.AllInputs.Add(new RecipeInput(product, new Quantity(p.quantity), p.port));
                    else proto.AllOutputs.Add(new RecipeOutput(product, new Quantity(p.quantity), p.port));
                }
            }
        }
    }
}

namespace Mafi.Base
{
    using Mafi.Core.Factory.Recipes;

    public static partial class RecipeProtoBuilderExtensions
    {
        public static RecipeProtoBuilder.State AddInput(this RecipeProtoBuilder.State state, int quantity, ProductProto.ID product, string port)
        {
            state.Products.Add((quantity, product, port, true));
            return state;
        }

        public static RecipeProtoBuilder.State AddOutput(this RecipeProtoBuilder.State state, int quantity, ProductProto.ID product, string port)
        {
            state.Products.Add((quantity, product, port, false));
            return state;
        }
    }
}

namespace Mafi.Core.Factory.Machines
{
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
