// Stand-in for the host game's static entities (namespace Mafi.Core.Entities.Static) as the Excavator HQ views find their anchor: the entity's position on the map.
namespace Mafi.Core.Entities.Static
{
    public abstract partial class StaticEntity
    {
        /// <summary>The middle of the entity's center tile.</summary>
        public Tile2f Position2f => CenterTile.Xy.CenterTile2f;
    }
}
