namespace PackRat.Core;

/// <summary>
/// One message from the page, sent under <see cref="Prefix"/>.
///
///   load               page is ready
///   load|data          page is ready and wants its data too
///   noscript           page has no script
///   grids|save|{json}  saved grid layout
///   items|save|{json}  saved item layout
/// </summary>
public abstract record PageCommand
{
    /// <summary>
    /// Every message of ours starts with this exact text, compared ordinally, so a case or culture
    /// difference makes a message Unknown.
    /// </summary>
    public const string Prefix = "slmod|packrat|";

    /// <summary>A console message, not one of ours - left alone.</summary>
    public static bool IsOurs(string message) =>
        message != null && message.StartsWith(Prefix, StringComparison.Ordinal);

    private const string SaveGridsVerb = "grids|save|";
    private const string SaveItemsVerb = "items|save|";

    public static PageCommand Parse(string message)
    {
        // Null and foreign messages come back as Unknown holding the whole message, never as an
        // exception.
        if (!IsOurs(message)) return new Unknown(message);

        var rest = message[Prefix.Length..];
        // The save verbs carry a payload, so they are matched by prefix before the exact-match
        // switch. Everything after the verb is kept whole as JSON, including any further '|'.
        if (rest.StartsWith(SaveGridsVerb, StringComparison.Ordinal))
            return new SaveGrids(rest[SaveGridsVerb.Length..]);
        if (rest.StartsWith(SaveItemsVerb, StringComparison.Ordinal))
            return new SaveItems(rest[SaveItemsVerb.Length..]);

        // Only exact texts match here, so "load|" or "load|data|x" fall through to Unknown.
        return rest switch
        {
            "load"      => new Load(WantsData: false),
            "load|data" => new Load(WantsData: true),
            "noscript"  => new NoScript(),
            _           => new Unknown(message),
        };
    }

    /// <summary>The page's document is up; it may ask for its data too.</summary>
    public sealed record Load(bool WantsData) : PageCommand;

    /// <summary>The page reports it has no script.</summary>
    public sealed record NoScript : PageCommand;

    /// <summary>A saved grid layout, as JSON.</summary>
    public sealed record SaveGrids(string Json) : PageCommand;

    /// <summary>Same, for the item layout.</summary>
    public sealed record SaveItems(string Json) : PageCommand;

    /// <summary>A message that is not ours or not one we know.</summary>
    public sealed record Unknown(string Text) : PageCommand;
}
