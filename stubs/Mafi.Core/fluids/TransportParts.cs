// Stand-in for what the transport protos take besides costs: toolbar entries hidden or not, surface heights and tile surfaces.
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;

namespace Mafi
{
    public readonly partial struct ThicknessTilesF
    {
        public readonly Fix32 Value;
        public ThicknessTilesF(Fix32 value) { Value = value; }
    }
}

namespace Mafi.Core.Terrain
{
    public partial class TerrainTileSurfaceProto : Proto
    {
        public TerrainTileSurfaceProto(ID id, Str strings) : base(id, strings) { }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    /// <summary>Where a buildable proto shows in the toolbar.</summary>
    public readonly partial struct ToolbarEntryData
    {
        public readonly bool HideInToolbar;
        public ToolbarEntryData(ToolbarCategoryProto category, bool hideInToolbar, int? order) : this(category, order ?? 0)
        {
            HideInToolbar = hideInToolbar;
        }
    }
}
