/*
 * Checks how Items rules decide an item's grid size and grams. An id rule comes first, then a food
 * subcategory rule, then the category rule, and last the allOne and allHalf switches for size or
 * the item weight multiplier for grams. Results are clamped, bad JSON gives an error and the
 * shared Default, and ToJson output parses back to the same rules.
 */
using PackRat.Core;

namespace PackRat.Tests;

public class ItemsTests
{
    const string Rules = """
        {"allHalf":true,
         "cats":{"1":{"size":[2,2],"x":2},"3":{"x":7.5}},
         "subs":{"9":{"size":[0,12],"x":0.5}},
         "ids":{"100":{"size":[3,3]},"101":{"g":-5},"102":{"g":900000}}}
        """;

    static Items Parse(string json)
    {
        Assert.True(Items.TryParse(json, out var items, out var error), error);
        return items;
    }

    [Fact]
    public void SizeTakesTheIdThenTheFoodSubcategoryThenTheCategoryThenTheSwitches()
    {
        var items = Parse(Rules);
        var game = new Size(4, 2);
        Assert.Equal(new Size(3, 3), items.SizeOf(100, 1, 9, game));
        // Id 101 sets only grams, so its size comes from subcategory 9, whose [0,12] is held to 1
        // by 8.
        Assert.Equal(new Size(1, 8), items.SizeOf(101, 1, 9, game));   // weight-only id rule falls through
        Assert.Equal(new Size(2, 2), items.SizeOf(5, 1, 8, game));
        Assert.Equal(new Size(2, 1), items.SizeOf(5, 2, 9, game));     // subs are for food only; half
        // allOne outranks allHalf, so the 4 by 2 item becomes 1 by 1.
        Assert.Equal(new Size(1, 1), Parse("""{"allOne":true,"allHalf":true}""").SizeOf(5, 2, 0, game));
    }

    [Fact]
    public void HalfKeepsTheLongerSideLonger()
    {
        Assert.Equal(new Size(2, 1), Items.Half(new Size(3, 2)));
        Assert.Equal(new Size(1, 2), Items.Half(new Size(2, 3)));
        Assert.Equal(new Size(1, 1), Items.Half(new Size(1, 1)));
    }

    [Fact]
    public void GramsTakeTheIdThenTheMultipliers()
    {
        var items = Parse(Rules);
        Assert.Equal(0, items.GramsOf(101, 1, 9, 500, 1));
        Assert.Equal(Items.MaxGrams, items.GramsOf(102, 1, 9, 500, 1));
        // The subcategory's 0.5 replaces the item weight 3: 500 times 0.5 is 250.
        Assert.Equal(250, items.GramsOf(5, 1, 9, 500, 3));              // food subcategory
        Assert.Equal(1000, items.GramsOf(5, 1, 8, 500, 3));             // category
        Assert.Equal(2500, items.GramsOf(5, 3, 0, 500, 1));             // 7.5 clamps to 5
        // 1234 times 1.5 is 1851, and the item weight applies because no rule matches category 2.
        Assert.Equal(1851, items.GramsOf(5, 2, 0, 1234, 1.5));          // item weight
        Assert.Equal(1500, items.GramsOf(5, 2, 0, 500, 9));             // item weight clamps to 3
        Assert.Equal(0, items.GramsOf(5, 2, 0, 0, 2));
    }

    [Theory]
    [InlineData("{\"ids\":")]
    [InlineData("42")]
    public void BadJsonIsRefusedAndLeavesTheDefaults(string json)
    {
        Assert.False(Items.TryParse(json, out var items, out var error));
        Assert.NotEmpty(error);
        Assert.Same(Items.Default, items);
    }

    [Fact]
    public void ToJsonReadsBackTheSameRules()
    {
        var items = Parse(Rules);
        var again = Parse(items.ToJson());
        Assert.Equal(items.ToJson(), again.ToJson());
        Assert.Equal(new Size(1, 8), again.SizeOf(5, 1, 9, new Size(4, 4)));
        Assert.Same(Items.Default, Parse("  "));
    }
}
