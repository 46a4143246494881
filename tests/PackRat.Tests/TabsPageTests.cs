/*
 * Checks the JavaScript calls TabsPage builds for the settings page by parsing their arguments
 * back as JSON, so each value must come back unchanged.
 */
using System.Text.Json.Nodes;
using PackRat.Core;

namespace PackRat.Tests;

public class TabsPageTests
{
    // The arguments of a call "window.__slpackrat&&window.__slpackrat.name(...)", as a JSON array.
    static JsonArray Arguments(string call, string name)
    {
        var head = "window.__slpackrat&&window.__slpackrat." + name + "(";
        Assert.StartsWith(head, call);
        Assert.EndsWith(")", call);
        // This works because the arguments are written as comma-separated JSON values, which form
        // a JSON array once wrapped in brackets.
        return JsonNode.Parse("[" + call[head.Length..^1] + "]")!.AsArray();
    }

    [Fact]
    public void DataCallSendsTheTablesWithEachBagsCategory()
    {
        var bags = new Dictionary<int, int[]> { [2001] = new[] { 8, 8 }, [3] = new[] { 2, 2 }, [5] = new[] { 1 } };
        var items = new Dictionary<int, int[]> { [100] = new[] { 1, 2, 300 } };
        var data = Arguments(TabsPage.DataCall(bags, items, 1.5, 2, Inventories.Default, null, new[] { "bad \"json\"" }),
                             "data").Single()!;

        // Only bags with a category appear in cats: 3 is vehicles and 2001 is large, while 5,
        // whose size has one number, gets none.
        Assert.Equal("""{"3":"vehicles","2001":"large"}""", data["cats"]!.ToJsonString());
        Assert.Equal("""{"100":[1,2,300]}""", data["items"]!.ToJsonString());
        Assert.Equal(1.5, (double)data["carryWeight"]!);
        Assert.Equal(Inventories.Default.ToJson(), data["grids"]!.ToJsonString());
        // A null items file leaves itemsFile null, and each problem string keeps its quotes.
        Assert.Null(data["itemsFile"]);
        Assert.Equal("bad \"json\"", (string)data["problems"]![0]!);
    }

    [Fact]
    public void SavedCallEscapesTheMessage()
    {
        // The message mixes quotes, a backslash, line breaks, U+2028 and a CJK character, and each
        // must survive as part of one string argument.
        var message = "Not saved: 'x' \"y\" \\ \n\r\u2028 已";
        var args = Arguments(TabsPage.SavedCall(TabsPage.ItemsKind, false, message), "saved");
        Assert.Equal("items", (string)args[0]!);
        Assert.False((bool)args[1]!);
        Assert.Equal(message, (string)args[2]!);
    }
}
