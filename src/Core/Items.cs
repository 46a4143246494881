namespace PackRat.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

// The items.json settings: global switches, per category/subcategory rules
// and per ID overrides.
public sealed class Items
{
    // Food, the only category whose subcategory rules apply.
    public const int Food = 1;

    /// <summary>
    /// Bounds for each side of a parsed size; values outside them clamp rather than fail.
    /// </summary>
    public const int MinSide = 1, MaxSide = 8;

    // Bounds for the category and subcategory weight multipliers.
    public const double MinX = 0, MaxX = 5;

    // The ceiling for any stored weight in grams.
    public const int MaxGrams = 500000; // 500 kg

    // Nothing configured: every item keeps the game's own size and weight,
    // and null and an empty input string both yield this same state.
    public static readonly Items Default =
        new(false, false, new Dictionary<int, GroupRule>(), new Dictionary<int, GroupRule>(),
            new Dictionary<int, ItemRule>());

    public Items(bool allOne, bool allHalf,
                 IReadOnlyDictionary<int, GroupRule> cats,
                 IReadOnlyDictionary<int, GroupRule> subs,
                 IReadOnlyDictionary<int, ItemRule> ids)
    {
        AllOne = allOne;
        AllHalf = allHalf;
        Cats = cats;
        Subs = subs;
        Ids = ids;
    }

    public bool AllOne { get; }
    public bool AllHalf { get; }
    public IReadOnlyDictionary<int, GroupRule> Cats { get; }
    public IReadOnlyDictionary<int, GroupRule> Subs { get; }
    public IReadOnlyDictionary<int, ItemRule> Ids { get; }

    // A rule either limb fails to supply falls through to the next source.
    public Size SizeOf(int id, int category, int subCategory, Size game)
    {
        // Precedence is the ID, then the Food subcategory, then the category, then the global
        // switches. A rule that has only a weight falls through to the next source.
        if (Ids.TryGetValue(id, out var rule) && rule.Size is { } size)
            return size;
        if (SubOf(category, subCategory)?.Size is { } sub)
            return sub;
        if (Cats.TryGetValue(category, out var cat) && cat.Size is { } c)
            return c;
        // AllOne wins when both switches are set.
        return AllOne ? new(1, 1) : AllHalf ? Half(game) : game;
    }

    public static Size Half(Size game)
    {
        // Integer division floors, and Max keeps a one-wide side at 1.
        int width = Math.Max(1, game.W / 2), height = Math.Max(1, game.H / 2);

        // A non-square size that halves to a square gets one cell more on its longer side,
        // so it stays the longer one: an odd side rounds up, and a 2x1 keeps its size.
        if (width == height && game.W > game.H)
            width = height + 1;
        else if (width == height && game.H > game.W)
            height = width + 1;
        return new(width, height);
    }

    // itemWeight is the multiplier used where no rule supplies one.
    public int GramsOf(int id, int category, int subCategory, int gameGrams, double itemWeight)
    {
        // An ID weight is absolute grams; it is not multiplied and applies even when the game
        // weight is zero.
        if (Ids.TryGetValue(id, out var rule) && rule.G is { } grams)
            return grams;
        // A zero or negative game weight is returned unscaled.
        if (gameGrams <= 0)
            return gameGrams; // nothing to scale

        Cats.TryGetValue(category, out var cat);
        // The subcategory multiplier comes first, then the category's, then the clamped item
        // multiplier.
        double x = SubOf(category, subCategory)?.X ?? cat?.X ?? ItemWeight.Clamp(itemWeight);

        // For example, 1234 g at 1.5 is 1851 g, and a .5 rounds up. The clamp runs before the
        // cast, so the cast cannot overflow.
        return (int)Math.Clamp(Math.Round(gameGrams * x, MidpointRounding.AwayFromZero),
                               0, MaxGrams);
    }

    // Subcategory rules apply to Food only.
    private GroupRule SubOf(int category, int subCategory) =>
        category == Food && Subs.TryGetValue(subCategory, out var rule) ? rule : null;

    // One invariant integer per object key; keys that are not plain
    // non-negative integers and rules with neither limb are skipped.

    public static bool TryParse(string json, out Items settings, out string error)
    {
        // On failure, settings is still Default, so the caller always gets a usable value.
        settings = Default;
        error = "";
        // A null or blank input is a success with no rules.
        if (string.IsNullOrWhiteSpace(json))
            return true;

        JsonObject root;
        try
        {
            // An array, scalar or literal null root gives null here and is rejected below.
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException problem)
        {
            error = problem.Message;
            return false;
        }

        if (root is null)
        {
            error = "the file is not a JSON object";
            return false;
        }

        var ids = new Dictionary<int, ItemRule>();
        // A missing or non-object "ids" just means no ID rules.
        if (root["ids"] is JsonObject rules)
            foreach (var (key, node) in rules)
                if (Json.TryId(key, out int id) && node is JsonObject rule)
                {
                    // A weight of -5 becomes 0, and anything above MaxGrams becomes MaxGrams.
                    var candidate = new ItemRule(Json.Size(rule["size"], MinSide, MaxSide),
                                                 Json.Int(rule["g"]) is { } grams
                                                     ? Math.Clamp(grams, 0, MaxGrams) : null);
                    // Keys such as "07" and "7" give the same ID, so the later one wins.
                    if (!candidate.IsEmpty) ids[id] = candidate;
                }

        // A missing or non-boolean switch reads as false.
        settings = new(Json.Bool(root["allOne"]), Json.Bool(root["allHalf"]),
                       Groups(root["cats"]), Groups(root["subs"]), ids);
        return true;
    }

    private static Dictionary<int, GroupRule> Groups(JsonNode node)
    {
        var output = new Dictionary<int, GroupRule>();
        if (node is not JsonObject entries)
            return output;
        foreach (var (key, rule) in entries)
            if (Json.TryId(key, out int id) && rule is JsonObject item)
            {
                // A multiplier of 7.5 becomes 5.
                var candidate = new GroupRule(Json.Size(item["size"], MinSide, MaxSide),
                                              Json.Number(item["x"]) is { } multiplier
                                                  ? Math.Clamp(multiplier, MinX, MaxX) : null);
                // As with IDs, a later key that parses to the same ID overwrites the earlier one.
                if (!candidate.IsEmpty) output[id] = candidate;
            }
        return output;
    }

    public string ToJson()
    {
        JsonObject Group(GroupRule rule)
        {
            var entry = new JsonObject();
            // Absent limbs are left out rather than written as null, so TryParse reads them back
            // as absent.
            if (rule.Size is { } size) entry["size"] = Json.Pair(size);
            if (rule.X is { } multiplier) entry["x"] = multiplier;
            return entry;
        }

        var root = new JsonObject
        {
            ["allOne"] = AllOne,
            ["allHalf"] = AllHalf,
            ["cats"] = Write(Cats, Group),
            ["subs"] = Write(Subs, Group),
            ["ids"] = Write(Ids, rule =>
            {
                var entry = new JsonObject();
                if (rule.Size is { } size) entry["size"] = Json.Pair(size);
                if (rule.G is { } grams) entry["g"] = grams;
                return entry;
            }),
        };

        return root.ToJsonString();
    }

    internal static JsonObject Write<T>(IReadOnlyDictionary<int, T> rules,
                                        Func<T, JsonObject> write)
    {
        var output = new JsonObject();
        // IDs are sorted and written culture-invariant, so the output is stable and TryId parses
        // it back.
        foreach (var (id, rule) in rules.OrderBy(r => r.Key))
            output[id.ToString(CultureInfo.InvariantCulture)] = write(rule);
        return output;
    }
}
