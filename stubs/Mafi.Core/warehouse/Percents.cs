// Stand-in for the host game's percentages (Mafi.Percent): a ratio that may round, and one percentage divided by another.
using System;

namespace Mafi
{
    public readonly partial struct Percent
    {
        /// <summary>num/den; rounded to the nearest 1/1000 % when <paramref name="round"/>, else truncated.</summary>
        public static Percent FromRatio(int num, int den, bool round) =>
            !round ? FromRatio(num, den) : den == 0 ? Zero : new Percent((int)Math.Round((double)num * SCALE / den, MidpointRounding.AwayFromZero));

        /// <summary>How many times <paramref name="other"/> fits in this percentage, e.g. 30 % / 10 % = 3.</summary>
        public Fix32 DivAsFix32(Percent other) => Fix32.FromFraction(RawValue, other.RawValue);
    }
}
