// Stand-in for the host game's fixed-point helpers that the road lane code uses (namespace Mafi).
namespace Mafi
{
    public readonly partial struct Fix32
    {
        /// <summary>Half of the value, by a shift of the raw bits (rounds toward negative infinity).</summary>
        public Fix32 HalfFast => FromRaw(RawValue >> 1);
    }

    public static partial class RelTile1fExtensions
    {
        public static RelTile1f Tiles(this Fix32 v) => new RelTile1f(v);
    }
}
