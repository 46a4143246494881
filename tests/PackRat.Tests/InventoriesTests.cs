/*
 * Checks how Inventories reads its JSON settings and answers with them. GridOf picks each axis of
 * a grid separately: the row rule first, then the category rule, then the game size times the
 * category's scale. ScaleOf clamps shorthand scales, here to 0.5 through 3, and LimitOf turns a
 * row's kilograms into grams. A parse failure gives an error and the shared Default, and ToJson
 * writes settings that parse back the same.
 */
using PackRat.Core;

namespace PackRat.Tests;

public class InventoriesTests
{
    static Inventories Parse(string json)
    {
        Assert.True(Inventories.TryParse(json, out var settings, out var error), error);
        return settings;
    }

    [Fact]
    public void EachAxisTakesTheRowThenTheCategoryThenTheScaledGameSize()
    {
        // Row 2001 gives width 10 and the large category's height 20; 2002 shares that height 20
        // but takes its width from 8 times 1.5, which is 12.
        var grids = Parse("""{"scale":{"all":1.5},"cats":{"large":{"h":20}},"rows":{"2001":{"w":10}}}""");
        Assert.Equal(new Size(10, 20), grids.GridOf(2001, new Size(8, 8)));
        Assert.Equal(new Size(12, 20), grids.GridOf(2002, new Size(8, 8)));
        Assert.Equal(new Size(6, 6), grids.GridOf(5, new Size(4, 4)));       // a bag: all 1.5
        Assert.Equal(new Size(0, 4), grids.GridOf(2001, new Size(0, 4)));    // not positive: as is
    }

    [Fact]
    public void ShorthandScalesCoverTheirCategoriesAndClamp()
    {
        var grids = Parse("""{"scale":{"storage":9,"bag":0.1,"vehicle":1}}""");
        Assert.Equal(3, grids.ScaleOf(Category.ExtraLargeStorage));
        Assert.Equal(3, grids.ScaleOf(Category.SmallStorage));
        Assert.Equal(0.5, grids.ScaleOf(Category.Bags));
        Assert.False(grids.Cats.ContainsKey(Category.Vehicles));             // 1 is an empty rule
        Assert.Equal(new Size(2, 2), grids.GridOf(3, new Size(2, 2)));       // vehicle follows all
    }

    [Fact]
    public void ARowsKilogramsIgnoreTheCarryWeight()
    {
        var grids = Parse("""{"rows":{"2001":{"kg":2.5}}}""");
        Assert.Equal(2500, grids.LimitOf(2001, 35000, 2));
        // Without a row limit, the game's 35000 grams are multiplied by the carry weight 2, giving
        // 70000.
        Assert.Equal(70000, grids.LimitOf(2002, 35000, 2));
    }

    [Theory]
    [InlineData("{\"scale\":")]
    [InlineData("[1,2]")]
    public void BadJsonIsRefusedAndLeavesTheDefaults(string json)
    {
        Assert.False(Inventories.TryParse(json, out var settings, out var error));
        Assert.NotEmpty(error);
        Assert.Same(Inventories.Default, settings);
    }

    [Fact]
    public void ToJsonReadsBackTheSameSettings()
    {
        var grids = Parse("""{"scale":{"all":2,"bag":1.5},"cats":{"small":{"w":40,"h":0}},"rows":{"7":{"w":3,"kg":9}}}""");
        var again = Parse(grids.ToJson());
        Assert.Equal(grids.ToJson(), again.ToJson());
        Assert.Equal(new Size(30, 1), again.GridOf(1500, new Size(4, 4)));
        Assert.Equal(9000, again.LimitOf(7, 1, 1));
    }
}
