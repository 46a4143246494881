// Stand-in for the toolkit plug-in's ExiledToolkit.Web.JsText, not the real toolkit.
using System.Text.Json;

namespace ExiledToolkit.Web;

public static class JsText
{
    /// <summary>A JavaScript string literal of the text: a JSON string, with quotes,
    /// backslashes, line breaks and other control characters escaped.</summary>
    public static string Literal(string text) => JsonSerializer.Serialize(text ?? "");
}
