using PackRat.Core;

namespace PackRat.Tests;

public class GameValuesTests
{
    [Fact]
    public void TheModsOwnWriteKeepsTheBaseAndAGameChangeReplacesIt()
    {
        var values = new GameValues<int, int>();
        Assert.Equal(100, values.Game(7, 100));
        values.Wrote(7, 150);
        Assert.Equal(100, values.Game(7, 150));  // our own write: the base stays
        Assert.Equal(120, values.Game(7, 120));  // the game reloaded: a new base
    }
}
