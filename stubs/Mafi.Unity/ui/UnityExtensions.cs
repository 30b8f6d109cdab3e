// Stand-in for the host's tile-to-world conversions (Mafi.Unity.UnityExtensions): one world unit per tile, height on the Y axis.
using Mafi;
using UnityEngine;

namespace Mafi.Unity
{
    public static partial class UnityExtensions
    {
        /// <summary>The centre of the tile: X and Y in the middle of the cell, height Z as world Y.</summary>
        public static Vector3 ToCenterVector3(this Tile3i tile) => new Vector3(tile.X + 0.5f, tile.Z, tile.Y + 0.5f);
    }
}

namespace Mafi
{
    /// <summary>The same conversion, for code that has only <c>using Mafi</c>.</summary>
    public static partial class TileVectorExtensions
    {
        public static Vector3 ToCenterVector3(this Tile3i tile) => Mafi.Unity.UnityExtensions.ToCenterVector3(tile);
    }
}
