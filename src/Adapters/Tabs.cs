/*
 * Handle routes one parsed settings-page command at a time. A load pushes the scroll-bar setting
 * and, when the page asks, sends the page's data. A missing page script is logged. Each grid or
 * item save is passed to Settings, and its outcome is logged and reported back to the page in the
 * game's language. Ticker calls Handle for each message it takes from the inbox; commands of any
 * other kind fall through the switch and are ignored.
 */
using ExiledToolkit.Game;
using PackRat.Core;

namespace PackRat.Adapters;

/// <summary>Answers the settings page's messages: its data when it asks, and each save.</summary>
internal sealed class Tabs(Settings settings, WebPage page, Action<string> log)
{
    public void Handle(PageCommand command)
    {
        switch (command)
        {
            case PageCommand.Load load:
                // The page is up now, so it gets the scroll-bar setting it may have missed.
                page.SetScrollBars(settings.ScrollBarsEntry.Value);
                // Saved() is used instead of Current(), so the page shows the player's own values
                // even while uninstall prep is on.
                if (load.WantsData) SendData();
                break;
            case PageCommand.NoScript:
                log("the settings page has no script, so its tabs cannot be used");
                break;
            case PageCommand.SaveGrids save:
                Answer(TabsPage.GridsKind, settings.SaveGrids(save.Json, out var gridsError), gridsError);
                break;
            case PageCommand.SaveItems save:
                Answer(TabsPage.ItemsKind, settings.SaveItems(save.Json, out var itemsError), itemsError);
                break;
        }
    }

    private void SendData()
    {
        var saved = settings.Saved();
        // The game's own bags and items go beside the saved rules. Problems lets the page show why
        // a file's rules were not used.
        page.Run(TabsPage.DataCall(GameTables.GameBags(), GameTables.GameItems(),
            saved.CarryWeight, saved.ItemWeight, saved.Grids, saved.Items, settings.Problems));
    }

    private void Answer(string kind, bool isSaved, string error)
    {
        var isChinese = GameLanguage.IsChinese();
        // The error text is added only when the save fails. The log line below stays in English.
        var message = isSaved ? Texts.Saved(isChinese) : Texts.NotSaved(isChinese) + error;
        log(kind + (isSaved ? " saved" : " not saved: " + error));
        page.Run(TabsPage.SavedCall(kind, isSaved, message));
    }
}
