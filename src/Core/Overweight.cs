namespace PackRat.Core;

using System;

// The overweight penalty that replaces the game's overweight params.
public static class Overweight
{
    /// <summary>
    /// Parse matches these names exactly, case included, so any other text selects Default.
    /// </summary>
    public const string DefaultName = "Default", CustomName = "Custom",
                        HardLimitName = "Hard limit";

    /// <summary>
    /// These are the same names Parse recognises, with Default first.
    /// </summary>
    public static readonly string[] Choices = { DefaultName, CustomName, HardLimitName };

    /// <summary>
    /// A null or unknown name also falls to the discard arm and gives Default.
    /// </summary>
    public static OverweightMode Parse(string name) => name switch
    {
        CustomName => OverweightMode.Custom,
        HardLimitName => OverweightMode.HardLimit,
        _ => OverweightMode.Default,
    };

    // In percent: the onset at which the slowdown begins, then its strength.
    public const int MinSlowFrom = 10, MaxSlowFrom = 100, MinSlowBy = 0, MaxSlowBy = 90;

    // The Unity floats the patch writes. The default keeps whatever the game
    // config now holds, so a game update cannot be masked by a stale copy.
    public static (float slowFrom, float slowBy)
        Values(OverweightMode mode, int slowFrom, int slowBy,
               float gameThreshold, float gameSpeed) => mode switch
    {
        OverweightMode.Custom => (Math.Clamp(slowFrom, MinSlowFrom, MaxSlowFrom) / 100f,
                                  -Math.Clamp(slowBy, MinSlowBy, MaxSlowBy) / 100f),
        // The onset sits at full capacity with no slowdown.
        OverweightMode.HardLimit => (1f, 0f),
        _ => (gameThreshold, gameSpeed),
    };
}
