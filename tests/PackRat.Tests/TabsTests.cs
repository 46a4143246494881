/*
 * Drives Tabs.Handle with parsed page commands against real Settings, backed by a config file in a
 * fresh temporary folder. It checks the script sent back and the file written. A second test calls
 * LiveApply.Tick by hand to show when a settings change reaches the running game.
 */
using BepInEx.Configuration;
using ExiledToolkit.Web;
using GameCore.HotUpdate.Battle.Logic;
using PackRat.Adapters;
using PackRat.Core;

namespace PackRat.Tests;

[Collection("Game")]
public class TabsTests
{
    /// <summary>
    /// The Settings get the folder used for saved files and a logger that discards its lines.
    /// </summary>
    static (Settings Settings, ConfigFile Config, string Folder) NewSettings()
    {
        var folder = Directory.CreateTempSubdirectory("packrat").FullName;
        var config = new ConfigFile(Path.Combine(folder, "packrat.cfg"), true);
        return (new Settings(config, folder, _ => { }), config, folder);
    }

    [Fact]
    public void ASaveWithBadJsonIsNotSavedAndAGoodOneIsSavedToItsFile()
    {
        var (settings, _, folder) = NewSettings();
        var tabs = new Tabs(settings, new WebPage(_ => { }), _ => { });

        tabs.Handle(PageCommand.Parse(PageCommand.Prefix + "items|save|{not json"));
        Assert.StartsWith("window.__slpackrat&&window.__slpackrat.saved(\"items\",false,\"Not saved: ", PageScripts.Ran[^1]);
        // A payload that is not JSON leaves no items.json in the PackRat subfolder.
        Assert.False(File.Exists(Path.Combine(folder, "PackRat", "items.json")));

        var json = Items.Default.ToJson();
        tabs.Handle(PageCommand.Parse(PageCommand.Prefix + "items|save|" + json));
        Assert.Equal(TabsPage.SavedCall(TabsPage.ItemsKind, true, Texts.Saved(false)), PageScripts.Ran[^1]);
        // The saved file holds the payload text exactly as sent.
        Assert.Equal(json, File.ReadAllText(Path.Combine(folder, "PackRat", "items.json")));
    }

    [Fact]
    public void ASettingsChangeIsAppliedLiveToTheRunningGame()
    {
        var (settings, config, _) = NewSettings();
        var (_, player) = StandInWorld.Start();
        var bag = player.Components.OfType<BagComponent>().Single();
        LiveApply.Tick(1000);   // a request left by another test runs with no settings
        LiveApply.Tick(2000);
        // Settings is a static source, so it is set inside the test and reset to null in finally
        // for later tests.
        LiveApply.Settings = () => settings;
        try
        {
            config.Bind("Pack Rat", "Carry weight", 1.0, "").Value = 2;
            LiveApply.Tick(3000);
            Assert.Equal(1000, bag._Burden_k__BackingField);   // requests close together wait for one run
            // The tick at 3001 runs the pending change, giving 1000 × 2 = 2000.
            LiveApply.Tick(3001);
            Assert.Equal(2000, bag._Burden_k__BackingField);
        }
        finally { LiveApply.Settings = () => null; }
    }
}
