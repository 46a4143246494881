/*
 * Turns the game's base carry limit into a scaled limit. The multiplier is held to 0.1..1000 and
 * NaN becomes 1; the product is rounded half away from zero and kept within 1..MaxLimit.
 */
using System;

namespace PackRat.Core
{
    /// <summary>
    /// 背包的負重（倍率 × 遊戲基礎上限）。
    /// </summary>
    public static class CarryWeight
    {
        public const double DefaultMultiplier = 1.0;
        public const double MinMultiplier = 0.1;
        public const double MaxMultiplier = 1000.0;
        public const int MaxLimit = 1_000_000_000;

        /// <summary>把倍率收斂到合法範圍；壞掉的值落回 1。</summary>
        public static double ClampMultiplier(double multiplier) =>
            double.IsNaN(multiplier) ? DefaultMultiplier : Math.Clamp(multiplier, MinMultiplier, MaxMultiplier);

        /// <summary>遊戲基礎上限 × 倍率，四捨五入到整數，至少 1。</summary>
        public static int Scaled(int gameLimit, double multiplier)
        {
            // A zero or negative base limit passes through unscaled.
            if (gameLimit <= 0)
                return gameLimit;
            // For example, 25000 × 1.5 gives 37500, and 3 × 0.1 gives 0.3, which rounds to 0 and
            // is raised to 1.
            var scaled = Math.Round(gameLimit * ClampMultiplier(multiplier), MidpointRounding.AwayFromZero);
            return (int)Math.Clamp(scaled, 1, MaxLimit);
        }
    }
}
