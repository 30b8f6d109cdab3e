// Stand-in for the host game's settlement module protos (namespace Mafi.Core.Buildings.Settlements): the waste module, whose prefab the Steam Heater borrows.
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Buildings.Settlements
{
    public partial class SettlementWasteModuleProto : LayoutEntityProto
    {
        public SettlementWasteModuleProto(ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics)
            : base(id, strings, layout, costs, graphics) { }
    }
}
