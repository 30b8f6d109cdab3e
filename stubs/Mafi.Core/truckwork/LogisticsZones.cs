// Stand-in for the host game's logistics zones on buildings (namespace Mafi.Core.Entities.Static): the zone mask of a static entity.
using Mafi.Core.Vehicles;

namespace Mafi.Core.Entities.Static
{
    public abstract partial class StaticEntity
    {
        /// <summary>The logistics zones the building is in, one bit each; the default zone when it is in none.</summary>
        public ulong ZoneMask { get; set; } = LogisticsZone.DEFAULT_ZONE_MASK;
    }
}
