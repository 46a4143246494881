namespace PackRat.Core;

using System;
using System.Globalization;
using System.Text.Json.Nodes;

// Small readers over JsonNode: a missing, null or mistyped node yields null
// or false instead of throwing.
internal static class Json
{
    // Culture-invariant integer id from a JSON object key. NumberStyles.None
    // rejects signs, whitespace and separators; overflow is false, never an
    // exception.
    public static bool TryId(string key, out int id) =>
        int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out id);

    // Only finite numbers are accepted; anything else is null.
    public static double? Number(JsonNode node) =>
        node is JsonValue value &&
        value.TryGetValue(out double number) &&
        double.IsFinite(number)
            ? number
            : null;

    // Numbers clamp to the int bounds before the cast, so a large input can
    // never overflow it.
    public static int? Int(JsonNode node) =>
        Number(node) is { } number
            ? (int)Math.Round(Math.Clamp(number, int.MinValue, int.MaxValue))
            : null;

    // One place for the TryGetValue-as-predicate idiom; false covers a
    // missing, null or mistyped node.
    public static bool Bool(JsonNode node) =>
        node is JsonValue value && value.TryGetValue(out bool flag) && flag;

    // The [w, h] pairs are exactly two element pairs, so a genuine Size is
    // returned and it is clamped already — no .Valid step to forget.
    public static Size? Size(JsonNode node, int min, int max)
    {
        // An array whose length is not two, or an element that is not a finite number, gives null;
        // Math.Round rounds to even, so [2.5, 3.5] reads as (2, 4).
        if (node is not JsonArray { Count: 2 } pair ||
            Int(pair[0]) is not { } width ||
            Int(pair[1]) is not { } height)
            return null;

        // Each side clamps on its own: with bounds 1 and 8, [0, 12] becomes (1, 8).
        return new(Math.Clamp(width, min, max), Math.Clamp(height, min, max));
    }

    // A two-element array of ints, so a Size writes as [w, h].
    public static JsonArray Pair(Size size) => new(size.W, size.H);
}
