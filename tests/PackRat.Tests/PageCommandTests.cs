/*
 * Checks PageCommand.Parse, which turns a message from the settings page into a command record and
 * falls back to Unknown holding the whole message.
 */
using PackRat.Core;

namespace PackRat.Tests;

public class PageCommandTests
{
    const string P = PageCommand.Prefix;

    [Fact]
    public void KnownMessagesParseToTheirCommands()
    {
        Assert.Equal(new PageCommand.Load(false), PageCommand.Parse(P + "load"));
        Assert.Equal(new PageCommand.Load(true), PageCommand.Parse(P + "load|data"));
        Assert.Equal(new PageCommand.NoScript(), PageCommand.Parse(P + "noscript"));
        // Only the first two separators split a save message, so the payload keeps its own |
        // characters and may be empty.
        Assert.Equal(new PageCommand.SaveGrids("{\"a\":\"b|c\"}"), PageCommand.Parse(P + "grids|save|{\"a\":\"b|c\"}"));
        Assert.Equal(new PageCommand.SaveItems(""), PageCommand.Parse(P + "items|save|"));
    }

    /// <summary>
    /// After load the only part allowed is exactly data: an empty or extra part makes the message
    /// Unknown, as does any text not starting with the exact prefix, including null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("console text")]
    [InlineData("SLMOD|PACKRAT|load")]
    [InlineData(P + "load|")]
    [InlineData(P + "load|data|x")]
    public void AnythingElseIsUnknownAndKeepsTheWholeMessage(string message) =>
        Assert.Equal(new PageCommand.Unknown(message), PageCommand.Parse(message));
}
