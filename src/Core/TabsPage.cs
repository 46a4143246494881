using System.Text.Json.Nodes;
using ExiledToolkit.Web;

namespace PackRat.Core;

/// <summary>
/// The two JavaScript calls made into the page: one tells the page what the
/// table holds, the other reports a save.
/// </summary>
public static class TabsPage
{
    public const string GridsKind = "grids";
    /// <summary>
    /// Also used as the key of the item rows in the data call, so the page can match a save report
    /// to its tab.
    /// </summary>
    public const string ItemsKind = "items";

    public static string DataCall(
        IReadOnlyDictionary<int, int[]> bags, IReadOnlyDictionary<int, int[]> items,
        double carryWeight, double itemWeight, Inventories grids, Items itemsFile,
        IReadOnlyList<string> problems)
    {
        // Grids and itemsFile are parsed back into nodes so they nest as JSON objects, not as
        // quoted strings. A null one becomes JSON null.
        var data = new JsonObject
        {
            ["bags"] = Rows(bags), ["cats"] = CategoryOf(bags), [ItemsKind] = Rows(items),
            ["carryWeight"] = carryWeight, ["itemWeight"] = itemWeight,
            [GridsKind] = grids == null ? null : JsonNode.Parse(grids.ToJson()),
            ["itemsFile"] = itemsFile == null ? null : JsonNode.Parse(itemsFile.ToJson()),
            ["problems"] = new JsonArray(problems.Select(p => (JsonNode)JsonValue.Create(p)).ToArray())
        };
        // The guard makes the call do nothing, rather than throw, while the page has not yet set
        // up its handler. The JSON text is itself a valid JavaScript expression, so it goes in as
        // the argument unchanged.
        return "window.__slpackrat&&window.__slpackrat.data(" + data.ToJsonString() + ")";
    }

    public static string SavedCall(string kind, bool isSaved, string message) =>
        "window.__slpackrat&&window.__slpackrat.saved("
            + JsText.Literal(kind) + "," + (isSaved ? "true" : "false")
            + "," + JsText.Literal(message) + ")";

    /// <summary>The category key of each bag id with a size, for the page.</summary>
    private static JsonObject CategoryOf(IReadOnlyDictionary<int, int[]> bags)
    {
        var cats = new JsonObject();
        // Sorting by id gives the same output for the same table. A bag with fewer than two
        // numbers gets no category.
        foreach (var (id, d) in bags.OrderBy(r => r.Key))
            if (d.Length >= 2) cats[id.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
                Categories.Key(Categories.Of(id, new Size(d[0], d[1])));
        return cats;
    }

    /// <summary>Rows keyed by game id; JSON object keys are strings.</summary>
    private static JsonObject Rows(IReadOnlyDictionary<int, int[]> rows)
    {
        var obj = new JsonObject();
        // Invariant culture keeps the id keys free of any local number format.
        foreach (var (id, d) in rows.OrderBy(r => r.Key))
            obj[id.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
                new JsonArray(d.Select(v => (JsonNode)JsonValue.Create(v)).ToArray());
        return obj;
    }
}
