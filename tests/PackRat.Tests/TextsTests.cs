/*
 * Checks the title and body of the after-load message for counts of items that went into shopping
 * bags, went on the floor or stayed, in English and Chinese, with and without uninstall prep.
 */
using PackRat.Core;

namespace PackRat.Tests;

public class TextsTests
{
    [Fact]
    public void AfterLoadCountsWhatMovedAndWhere()
    {
        // Nothing moved and no uninstall prep gives null, so there is no message.
        Assert.Null(Texts.AfterLoad(false, 0, 0, 0, zh: false));
        // The title counts every moved item, 2 + 1 = 3. The body names only the nonzero parts, and
        // a count of one takes the singular.
        Assert.Equal(("3 items no longer fit",
                      "2 went into the shopping bags in the living room, 1 went on the floor."),
                     Texts.AfterLoad(false, 2, 1, 0, zh: false));
        Assert.Equal(("1 item no longer fit", "1 stayed where they were."),
                     Texts.AfterLoad(false, 0, 0, 1, zh: false));
        Assert.Equal(("1 件物品放不下了", "1 件放在了地上。"), Texts.AfterLoad(false, 0, 1, 0, zh: true));
    }

    [Fact]
    public void UninstallPrepIsReportedEvenWhenNothingMoved()
    {
        // Uninstall prep gives a message even with all counts zero; any moved counts go between
        // its two sentences.
        Assert.Equal(("Pack Rat is safe to remove",
                      "Every size and weight is back to the game's own. Save the game, then remove the mod."),
                     Texts.AfterLoad(true, 0, 0, 0, zh: false));
        Assert.Equal("Every size and weight is back to the game's own. 1 went on the floor. Save the game, then remove the mod.",
                     Texts.AfterLoad(true, 0, 1, 0, zh: false)?.Body);
    }
}
