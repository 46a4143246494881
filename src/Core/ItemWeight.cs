namespace PackRat.Core;

using System;

// The item-level weight multiplier used where no rule supplies one. A
// non-finite value falls back to 1; the rest clamp to [Min, Max].
public static class ItemWeight
{
    public const double Min = 0.1, Max = 3;

    /// <summary>
    /// For example, 0.05 becomes 0.1, 4 becomes 3, and NaN becomes 1.
    /// </summary>
    public static double Clamp(double multiplier) =>
        double.IsFinite(multiplier) ? Math.Clamp(multiplier, Min, Max) : 1;
}
