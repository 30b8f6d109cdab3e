// Stand-in for the host game's basic value types (namespace Mafi): options, fixed-point numbers, quantities, tiles and time.
using System;
using System.Collections.Generic;

namespace Mafi
{
    public readonly partial struct Option<T> where T : class
    {
        /// <summary>The value, or null for None.</summary>
        public readonly T Value;
        public Option(T value) { Value = value; }
        public static Option<T> None => default;
        public bool HasValue => Value != null;
        public bool IsNone => Value == null;
        public T ValueOrNull => Value;
        public static implicit operator Option<T>(T value) => new Option<T>(value);
        public override string ToString() => HasValue ? Value.ToString() : "None";
    }

    public static partial class Option
    {
        public static Option<T> Some<T>(T value) where T : class => new Option<T>(value ?? throw new ArgumentNullException(nameof(value)));
        public static Option<T> Create<T>(T value) where T : class => new Option<T>(value);
    }

    /// <summary>Fixed-point number with 1/1024 resolution.</summary>
    public readonly partial struct Fix32 : IComparable<Fix32>, IEquatable<Fix32>
    {
        public const int FRACTION_BITS = 10;
        private const int ONE = 1 << FRACTION_BITS;
        public readonly int RawValue;
        private Fix32(int raw) { RawValue = raw; }
        public static Fix32 FromRaw(int raw) => new Fix32(raw);
        public static Fix32 FromInt(int v) => new Fix32(v * ONE);
        public static Fix32 FromFloat(float v) => new Fix32((int)Math.Round(v * ONE));
        public static Fix32 FromDouble(double v) => new Fix32((int)Math.Round(v * ONE));
        public static Fix32 FromFraction(long num, long den) => new Fix32((int)(num * ONE / den));
        public static readonly Fix32 Zero = new Fix32(0);
        public static readonly Fix32 One = new Fix32(ONE);
        public static readonly Fix32 Half = new Fix32(ONE / 2);
        public static readonly Fix32 MaxValue = new Fix32(int.MaxValue);
        public bool IsZero => RawValue == 0;
        public bool IsPositive => RawValue > 0;
        public bool IsNegative => RawValue < 0;
        public float ToFloat() => RawValue / (float)ONE;
        public double ToDouble() => RawValue / (double)ONE;
        public int ToIntRounded() => (int)Math.Round(ToDouble());
        public int ToIntFloored() => (int)Math.Floor(ToDouble());
        public int ToIntCeiled() => (int)Math.Ceiling(ToDouble());
        public Fix32 Abs() => new Fix32(Math.Abs(RawValue));
        public static Fix32 operator +(Fix32 a, Fix32 b) => new Fix32(a.RawValue + b.RawValue);
        public static Fix32 operator -(Fix32 a, Fix32 b) => new Fix32(a.RawValue - b.RawValue);
        public static Fix32 operator -(Fix32 a) => new Fix32(-a.RawValue);
        public static Fix32 operator *(Fix32 a, Fix32 b) => new Fix32((int)((long)a.RawValue * b.RawValue >> FRACTION_BITS));
        public static Fix32 operator *(Fix32 a, int b) => new Fix32(a.RawValue * b);
        public static Fix32 operator *(int b, Fix32 a) => new Fix32(a.RawValue * b);
        public static Fix32 operator /(Fix32 a, Fix32 b) => new Fix32((int)(((long)a.RawValue << FRACTION_BITS) / b.RawValue));
        public static Fix32 operator /(Fix32 a, int b) => new Fix32(a.RawValue / b);
        public static bool operator <(Fix32 a, Fix32 b) => a.RawValue < b.RawValue;
        public static bool operator >(Fix32 a, Fix32 b) => a.RawValue > b.RawValue;
        public static bool operator <=(Fix32 a, Fix32 b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Fix32 a, Fix32 b) => a.RawValue >= b.RawValue;
        public static bool operator ==(Fix32 a, Fix32 b) => a.RawValue == b.RawValue;
        public static bool operator !=(Fix32 a, Fix32 b) => a.RawValue != b.RawValue;
        public static implicit operator Fix32(int v) => FromInt(v);
        public int CompareTo(Fix32 other) => RawValue.CompareTo(other.RawValue);
        public bool Equals(Fix32 other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is Fix32 f && Equals(f);
        public override int GetHashCode() => RawValue;
        public override string ToString() => ToFloat().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Percentage stored in 1/1000 of a percent.</summary>
    public readonly partial struct Percent : IComparable<Percent>, IEquatable<Percent>
    {
        private const int SCALE = 100_000;
        public readonly int RawValue;
        private Percent(int raw) { RawValue = raw; }
        public static readonly Percent Zero = new Percent(0);
        public static readonly Percent Hundred = new Percent(SCALE);
        public static readonly Percent Fifty = new Percent(SCALE / 2);
        public static Percent FromRaw(int raw) => new Percent(raw);
        public static Percent FromFloat(float ratio) => new Percent((int)Math.Round(ratio * SCALE));
        public static Percent FromRatio(int num, int den) => den == 0 ? Zero : new Percent((int)((long)num * SCALE / den));
        public static Percent FromRatio(long num, long den) => den == 0 ? Zero : new Percent((int)(num * SCALE / den));
        public static Percent FromPercentVal(int percent) => new Percent(percent * (SCALE / 100));
        public float ToFloat() => RawValue / (float)SCALE;
        public Fix32 ToFix32() => Fix32.FromDouble(RawValue / (double)SCALE);
        public bool IsZero => RawValue == 0;
        public bool IsPositive => RawValue > 0;
        public bool IsNegative => RawValue < 0;
        public bool IsNotPositive => RawValue <= 0;
        public Percent Clamp0To100() => new Percent(Math.Clamp(RawValue, 0, SCALE));
        public int Apply(int v) => (int)((long)v * RawValue / SCALE);
        public Quantity Apply(Quantity q) => new Quantity(Apply(q.Value));
        public Fix32 Apply(Fix32 v) => Fix32.FromRaw((int)((long)v.RawValue * RawValue / SCALE));
        public static Percent operator +(Percent a, Percent b) => new Percent(a.RawValue + b.RawValue);
        public static Percent operator -(Percent a, Percent b) => new Percent(a.RawValue - b.RawValue);
        public static Percent operator *(Percent a, int b) => new Percent(a.RawValue * b);
        public static bool operator <(Percent a, Percent b) => a.RawValue < b.RawValue;
        public static bool operator >(Percent a, Percent b) => a.RawValue > b.RawValue;
        public static bool operator <=(Percent a, Percent b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Percent a, Percent b) => a.RawValue >= b.RawValue;
        public static bool operator ==(Percent a, Percent b) => a.RawValue == b.RawValue;
        public static bool operator !=(Percent a, Percent b) => a.RawValue != b.RawValue;
        public int CompareTo(Percent other) => RawValue.CompareTo(other.RawValue);
        public bool Equals(Percent other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is Percent p && Equals(p);
        public override int GetHashCode() => RawValue;
        public override string ToString() => $"{RawValue * 100.0 / SCALE:0.#}%";
    }

    public static partial class PercentExtensions
    {
        public static Percent Percent(this int v) => Mafi.Percent.FromPercentVal(v);
        public static Percent Percent(this float v) => Mafi.Percent.FromFloat(v / 100f);
    }

    public readonly partial struct Quantity : IComparable<Quantity>, IEquatable<Quantity>
    {
        public readonly int Value;
        public Quantity(int value) { Value = value; }
        public static readonly Quantity Zero = new Quantity(0);
        public static readonly Quantity One = new Quantity(1);
        public static readonly Quantity MaxValue = new Quantity(int.MaxValue);
        public bool IsZero => Value == 0;
        public bool IsPositive => Value > 0;
        public bool IsNotPositive => Value <= 0;
        public bool IsNegative => Value < 0;
        public Quantity Max(Quantity o) => Value >= o.Value ? this : o;
        public Quantity Min(Quantity o) => Value <= o.Value ? this : o;
        public Quantity Abs() => new Quantity(Math.Abs(Value));
        public Quantity ScaledBy(Percent p) => p.Apply(this);
        public static Quantity operator +(Quantity a, Quantity b) => new Quantity(a.Value + b.Value);
        public static Quantity operator -(Quantity a, Quantity b) => new Quantity(a.Value - b.Value);
        public static Quantity operator -(Quantity a) => new Quantity(-a.Value);
        public static Quantity operator *(Quantity a, int b) => new Quantity(a.Value * b);
        public static Quantity operator /(Quantity a, int b) => new Quantity(a.Value / b);
        public static bool operator <(Quantity a, Quantity b) => a.Value < b.Value;
        public static bool operator >(Quantity a, Quantity b) => a.Value > b.Value;
        public static bool operator <=(Quantity a, Quantity b) => a.Value <= b.Value;
        public static bool operator >=(Quantity a, Quantity b) => a.Value >= b.Value;
        public static bool operator ==(Quantity a, Quantity b) => a.Value == b.Value;
        public static bool operator !=(Quantity a, Quantity b) => a.Value != b.Value;
        public int CompareTo(Quantity other) => Value.CompareTo(other.Value);
        public bool Equals(Quantity other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Quantity q && Equals(q);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public static partial class QuantityExtensions
    {
        public static Quantity Quantity(this int v) => new Mafi.Quantity(v);
    }

    /// <summary>Simulation time; the simulation runs 10 steps a second.</summary>
    public readonly partial struct Duration : IComparable<Duration>, IEquatable<Duration>
    {
        public const int TICKS_PER_SECOND = 10;
        public readonly int Ticks;
        public Duration(int ticks) { Ticks = ticks; }
        public static readonly Duration Zero = new Duration(0);
        public static Duration FromTicks(int ticks) => new Duration(ticks);
        public static Duration FromSec(int seconds) => new Duration(seconds * TICKS_PER_SECOND);
        public static Duration FromKeyframes(int keyframes) => new Duration(keyframes);
        public int Seconds => Ticks / TICKS_PER_SECOND;
        public bool IsZero => Ticks == 0;
        public bool IsPositive => Ticks > 0;
        public static Duration operator +(Duration a, Duration b) => new Duration(a.Ticks + b.Ticks);
        public static Duration operator -(Duration a, Duration b) => new Duration(a.Ticks - b.Ticks);
        public static Duration operator *(Duration a, int b) => new Duration(a.Ticks * b);
        public static bool operator <(Duration a, Duration b) => a.Ticks < b.Ticks;
        public static bool operator >(Duration a, Duration b) => a.Ticks > b.Ticks;
        public static bool operator <=(Duration a, Duration b) => a.Ticks <= b.Ticks;
        public static bool operator >=(Duration a, Duration b) => a.Ticks >= b.Ticks;
        public static bool operator ==(Duration a, Duration b) => a.Ticks == b.Ticks;
        public static bool operator !=(Duration a, Duration b) => a.Ticks != b.Ticks;
        public int CompareTo(Duration other) => Ticks.CompareTo(other.Ticks);
        public bool Equals(Duration other) => Ticks == other.Ticks;
        public override bool Equals(object obj) => obj is Duration d && Equals(d);
        public override int GetHashCode() => Ticks;
        public override string ToString() => $"{Ticks / (double)TICKS_PER_SECOND:0.#} s";
    }

    public static partial class DurationExtensions
    {
        public static Duration Seconds(this int v) => Duration.FromSec(v);
        public static Duration Ticks(this int v) => Duration.FromTicks(v);
        public static Duration Ticks(this long v) => Duration.FromTicks((int)v);
        public static Fix32 ToFix32(this float v) => Fix32.FromFloat(v);
    }

    public readonly partial struct SimStep : IComparable<SimStep>
    {
        public readonly long Value;
        public SimStep(long value) { Value = value; }
        public SimStep Next => new SimStep(Value + 1);
        public int CompareTo(SimStep other) => Value.CompareTo(other.Value);
        public override string ToString() => Value.ToString();
    }

    public readonly partial struct Electricity : IComparable<Electricity>
    {
        public readonly int Value;
        public Electricity(int kw) { Value = kw; }
        public static readonly Electricity Zero = new Electricity(0);
        public static Electricity FromKw(int kw) => new Electricity(kw);
        public bool IsZero => Value == 0;
        public bool IsPositive => Value > 0;
        public static Electricity operator +(Electricity a, Electricity b) => new Electricity(a.Value + b.Value);
        public static Electricity operator -(Electricity a, Electricity b) => new Electricity(a.Value - b.Value);
        public static Electricity operator *(Electricity a, int b) => new Electricity(a.Value * b);
        public static bool operator <(Electricity a, Electricity b) => a.Value < b.Value;
        public static bool operator >(Electricity a, Electricity b) => a.Value > b.Value;
        public static bool operator ==(Electricity a, Electricity b) => a.Value == b.Value;
        public static bool operator !=(Electricity a, Electricity b) => a.Value != b.Value;
        public int CompareTo(Electricity other) => Value.CompareTo(other.Value);
        public override bool Equals(object obj) => obj is Electricity e && e.Value == Value;
        public override int GetHashCode() => Value;
        public override string ToString() => $"{Value} kW";
    }

    public static partial class ElectricityExtensions
    {
        public static Electricity Kw(this int v) => new Electricity(v);
    }

    public readonly partial struct Vector2i : IEquatable<Vector2i>
    {
        public readonly int X, Y;
        public Vector2i(int x, int y) { X = x; Y = y; }
        public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.X + b.X, a.Y + b.Y);
        public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Vector2i a, Vector2i b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
        public bool Equals(Vector2i o) => this == o;
        public override bool Equals(object obj) => obj is Vector2i v && v == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public readonly partial struct VersionSlim
    {
        public readonly int Major, Minor, Patch;
        public VersionSlim(int major, int minor, int patch) { Major = major; Minor = minor; Patch = patch; }
    }
}
