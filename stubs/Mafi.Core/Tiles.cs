// Stand-in for the host game's tile coordinates (namespace Mafi): whole and fixed-point tiles, relative offsets and angles.
using System;

namespace Mafi
{
    public readonly partial struct Tile2i : IEquatable<Tile2i>
    {
        public readonly int X, Y;
        public Tile2i(int x, int y) { X = x; Y = y; }
        public static Tile2i operator +(Tile2i a, RelTile2i b) => new Tile2i(a.X + b.X, a.Y + b.Y);
        public static RelTile2i operator -(Tile2i a, Tile2i b) => new RelTile2i(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Tile2i a, Tile2i b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Tile2i a, Tile2i b) => !(a == b);
        public Tile2f CenterTile2f => new Tile2f(Fix32.FromInt(X) + Fix32.Half, Fix32.FromInt(Y) + Fix32.Half);
        public int DistanceSqrTo(Tile2i o) => (X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y);
        public bool Equals(Tile2i o) => this == o;
        public override bool Equals(object obj) => obj is Tile2i t && t == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"[{X}, {Y}]";
    }

    public readonly partial struct Tile3i : IEquatable<Tile3i>
    {
        public readonly int X, Y, Z;
        public Tile3i(int x, int y, int z) { X = x; Y = y; Z = z; }
        public Tile2i Xy => new Tile2i(X, Y);
        public static Tile3i operator +(Tile3i a, RelTile3i b) => new Tile3i(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static bool operator ==(Tile3i a, Tile3i b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Tile3i a, Tile3i b) => !(a == b);
        public bool Equals(Tile3i o) => this == o;
        public override bool Equals(object obj) => obj is Tile3i t && t == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"[{X}, {Y}, {Z}]";
    }

    public readonly partial struct Tile2f : IEquatable<Tile2f>
    {
        public readonly Fix32 X, Y;
        public Tile2f(Fix32 x, Fix32 y) { X = x; Y = y; }
        public Tile2f(RelTile1f x, RelTile1f y) { X = x.Value; Y = y.Value; }
        public Tile2i Tile2i => new Tile2i(X.ToIntFloored(), Y.ToIntFloored());
        public Tile2i ToTile2i() => Tile2i;
        public Fix32 DistanceTo(Tile2f o) => Fix32.FromDouble(Math.Sqrt(DistanceSqrTo(o).ToDouble()));
        public Fix32 DistanceSqrTo(Tile2f o) { Fix32 dx = X - o.X, dy = Y - o.Y; return Fix32.FromDouble(dx.ToDouble() * dx.ToDouble() + dy.ToDouble() * dy.ToDouble()); }
        public static Tile2f operator +(Tile2f a, RelTile2f b) => new Tile2f(a.X + b.X, a.Y + b.Y);
        public static RelTile2f operator -(Tile2f a, Tile2f b) => new RelTile2f(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Tile2f a, Tile2f b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Tile2f a, Tile2f b) => !(a == b);
        public bool Equals(Tile2f o) => this == o;
        public override bool Equals(object obj) => obj is Tile2f t && t == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"[{X}, {Y}]";
    }

    public readonly partial struct Tile3f
    {
        public readonly Fix32 X, Y, Z;
        public Tile3f(Fix32 x, Fix32 y, Fix32 z) { X = x; Y = y; Z = z; }
        public Tile2f Xy => new Tile2f(X, Y);
        public override string ToString() => $"[{X}, {Y}, {Z}]";
    }

    public readonly partial struct RelTile1i
    {
        public readonly int Value;
        public RelTile1i(int value) { Value = value; }
    }

    public readonly partial struct RelTile1f
    {
        public readonly Fix32 Value;
        public RelTile1f(Fix32 value) { Value = value; }
        public RelTile1f(int value) { Value = Fix32.FromInt(value); }
    }

    public static partial class RelTile1fExtensions
    {
        public static RelTile1f Tiles(this double v) => new RelTile1f(Fix32.FromDouble(v));
        public static RelTile1f Tiles(this int v) => new RelTile1f(v);
    }

    public readonly partial struct RelTile2i : IEquatable<RelTile2i>
    {
        public readonly int X, Y;
        public RelTile2i(int x, int y) { X = x; Y = y; }
        public static RelTile2i operator +(RelTile2i a, RelTile2i b) => new RelTile2i(a.X + b.X, a.Y + b.Y);
        public static bool operator ==(RelTile2i a, RelTile2i b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(RelTile2i a, RelTile2i b) => !(a == b);
        public bool Equals(RelTile2i o) => this == o;
        public override bool Equals(object obj) => obj is RelTile2i t && t == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    public readonly partial struct RelTile2f
    {
        public readonly Fix32 X, Y;
        public RelTile2f(Fix32 x, Fix32 y) { X = x; Y = y; }
        public RelTile2f(int x, int y) { X = Fix32.FromInt(x); Y = Fix32.FromInt(y); }
    }

    public readonly partial struct RelTile3i : IEquatable<RelTile3i>
    {
        public readonly int X, Y, Z;
        public RelTile3i(int x, int y, int z) { X = x; Y = y; Z = z; }
        public RelTile2i Xy => new RelTile2i(X, Y);
        public static bool operator ==(RelTile3i a, RelTile3i b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(RelTile3i a, RelTile3i b) => !(a == b);
        public bool Equals(RelTile3i o) => this == o;
        public override bool Equals(object obj) => obj is RelTile3i t && t == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    public readonly partial struct RelTile3f
    {
        public readonly Fix32 X, Y, Z;
        public RelTile3f(Fix32 x, Fix32 y, Fix32 z) { X = x; Y = y; Z = z; }
    }

    public readonly partial struct ThicknessTilesI
    {
        public readonly int Value;
        public ThicknessTilesI(int value) { Value = value; }
    }

    /// <summary>An angle in degrees.</summary>
    public readonly partial struct AngleDegrees1f
    {
        public readonly Fix32 Degrees;
        public AngleDegrees1f(Fix32 degrees) { Degrees = degrees; }
        public static AngleDegrees1f FromDegrees(float d) => new AngleDegrees1f(Fix32.FromFloat(d));
        public float ToFloat() => Degrees.ToFloat();
        public override string ToString() => $"{Degrees} deg";
    }
}
