// Stand-in for the host game's gas and liquid products: fluid products whose proto type names tell which they are.
using Mafi.Core.Prototypes;

namespace Mafi.Core.Products
{
    /// <summary>A fluid that is a gas; pipes carry it as any fluid.</summary>
    public partial class GasProductProto : FluidProductProto
    {
        public GasProductProto(Proto.ID id, Proto.Str strings) : base(id, strings) { }
    }

    /// <summary>A fluid that is a liquid; pipes carry it as any fluid.</summary>
    public partial class LiquidProductProto : FluidProductProto
    {
        public LiquidProductProto(Proto.ID id, Proto.Str strings) : base(id, strings) { }
    }
}
