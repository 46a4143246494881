/*
 * Checks how the overweight setting's text becomes a mode, and how each mode turns two percentages
 * into a pair of values, handing back the given pair for Default.
 */
using PackRat.Core;

namespace PackRat.Tests;

public class OverweightTests
{
    /// <summary>
    /// Matching is exact: lower-case text and null both give Default.
    /// </summary>
    [Theory]
    [InlineData("Custom", OverweightMode.Custom)]
    [InlineData("Hard limit", OverweightMode.HardLimit)]
    [InlineData("custom", OverweightMode.Default)]
    [InlineData(null, OverweightMode.Default)]
    public void ParseMatchesTheExactNames(string name, OverweightMode mode) =>
        Assert.Equal(mode, Overweight.Parse(name));

    [Fact]
    public void ValuesFollowTheMode()
    {
        // Custom divides by 100 and then bounds the results, so 5 gives 0.1 and 95 gives -0.9
        // rather than 0.05 and -0.95, while 80 and 40 give 0.8 and -0.4.
        Assert.Equal((0.1f, -0.9f), Overweight.Values(OverweightMode.Custom, 5, 95, 0.7f, -0.3f));
        Assert.Equal((0.8f, -0.4f), Overweight.Values(OverweightMode.Custom, 80, 40, 0.7f, -0.3f));
        Assert.Equal((1f, 0f), Overweight.Values(OverweightMode.HardLimit, 80, 40, 0.7f, -0.3f));
        Assert.Equal((0.7f, -0.3f), Overweight.Values(OverweightMode.Default, 80, 40, 0.7f, -0.3f));
    }
}
