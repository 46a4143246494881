/*
 * Runs the whole plug-in as BepInEx would. Start writes a config file into a fresh folder,
 * captures the log and calls Load. The tests then drive the StandInWorld game through world
 * starts, item loads, page messages and config changes. Frames advances MonoBehaviour time, which
 * these tests need before held overflow, a live settings change or a posted page message takes
 * effect. Dispose undoes what Load leaves in static state, namely the Harmony patches, the
 * Overflow and LiveApply handlers and the LiveApply settings source, so later tests see the game
 * unpatched.
 */
using System.Reflection;
using BepInEx;
using ExiledToolkit.Web;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using PackRat.Adapters;
using PackRat.Core;
using UnityEngine;

namespace PackRat.Tests;

/// <summary>Each job of the plug-in, as Plugin.Load joins it in the stand-in host.</summary>
[Collection("Game")]
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The plug-in's GUID names both its config file and its Harmony instance.
    /// </summary>
    static readonly string Guid = typeof(Plugin).GetCustomAttribute<BepInPlugin>()!.GUID;
    readonly List<string> _log = [];
    Plugin? _plugin;

    /// <summary>Loads the plug-in with a config file holding <paramref name="config"/>.</summary>
    Plugin Start(string config = "")
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("packrat").FullName;
        // The section header is written first so each given line becomes a key of the Pack Rat
        // section.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Guid + ".cfg"), "[Pack Rat]\n" + config);
        _plugin = new Plugin();
        // The handler is added before Load so the start-up lines are captured too.
        _plugin.Log.LogEvent += (_, e) => _log.Add(e.Data.ToString()!);
        _plugin.Load();
        return _plugin;
    }

    /// <summary>Takes the plug-in out again, so later tests see the game unpatched.</summary>
    public void Dispose()
    {
        if (_plugin == null) return;
        new Harmony(Guid).UnpatchAll(Guid);
        // The handlers are rebuilt as delegates bound to this plug-in and its private methods.
        // Delegates with the same target and method compare equal, so -= removes the ones Load
        // added.
        Overflow.Done -= Handler("AfterLoad");
        LiveApply.Moved -= Handler("AfterChange");
        LiveApply.Settings = () => null;
    }

    Action<Overflow.Placed> Handler(string name) =>
        (Action<Overflow.Placed>)Delegate.CreateDelegate(typeof(Action<Overflow.Placed>), _plugin!, name);

    static void Frames(float seconds)
    {
        // Steps in frames of 0.1 seconds until the time is reached, so 3 seconds is about 30
        // frames.
        for (float t = 0; t < seconds; t += 0.1f) MonoBehaviour.RunFrame(0.1f);
    }

    [Fact]
    public void LoadAppliesTheHooksAndTheTickerAnswersThePage()
    {
        Start();
        Assert.Equal(["Pack Rat 0.5.0 started", "hooked the world start", "hooked the item load", "hooked the overflow drop"], _log);
        PageInbox.Post(PageCommand.Prefix + "noscript");
        // A single frame is enough for the plug-in to read the posted message and log its answer.
        MonoBehaviour.RunFrame(0.1f);
        Assert.Equal("the settings page has no script, so its tabs cannot be used", _log[^1]);
    }

    [Fact]
    public void TheTablesAreWrittenOnWorldStartAndOnItemLoad()
    {
        // Carry weight multiplies the bag's weight limit, so the game's 1000 becomes 2000.
        Start("Carry weight = 2\n");
        var (world, _) = StandInWorld.Start();
        var bag = ExiledToolkit.Game.GameSingleton.Existing<ConfigManager>()!._Config_Bag_Dict![StandInWorld.PlayerBag];
        Assert.Equal(2000, bag._Burden_k__BackingField);
        bag._Burden_k__BackingField = 1000;   // the game reads its tables in again
        // The item load hook writes the tables again, restoring 2000 over the game's 1000.
        world._ItemManager!.LoadItemsFromSave(new());
        Assert.Equal(2000, bag._Burden_k__BackingField);
        Assert.StartsWith("item load: tables written: 1 weight limits", _log[^1]);
    }

    [Fact]
    public void LoadOverflowGoesIntoAShoppingBagAndIsReportedWithAToast()
    {
        Start();
        var (world, _) = StandInWorld.Start();
        var over = StandInWorld.Item(2);
        world._ItemManager!.LoadItemsFromSave(new([StandInWorld.Item(1), over]));
        Assert.Equal(StandInWorld.PlayerOwner, over.OwnerId);   // held, not dropped
        var toasts = Toasts.Shown.Count;
        // Three seconds of frames pass the settle time; the item is then moved and exactly one
        // Info toast reports it.
        Frames(3);
        Assert.Equal(VehicleConfig.GetBoxOwnerId(0), over.OwnerId);
        Assert.Equal(ToastKind.Info, Assert.Single(Toasts.Shown.Skip(toasts)).Kind);
        Assert.Equal("after the load: 1 items went into the shopping bags, 0 on the floor, 0 stayed where they were", _log[^1]);
    }

    [Fact]
    public void ASettingsChangeIsAppliedLive()
    {
        var plugin = Start();
        var (_, player) = StandInWorld.Start();
        // Bind returns the entry the plug-in already bound, so setting it to 3 is a live change;
        // one second of frames lets LiveApply write 3000 into the running bag.
        plugin.Config.Bind("Pack Rat", "Carry weight", 1.0, "").Value = 3;
        Frames(1);
        Assert.Equal(3000, player.Components.OfType<BagComponent>().Single()._Burden_k__BackingField);
        Assert.StartsWith("applied in game: tables written: 2 weight limits", _log[^1]);
    }

    [Fact]
    public void EachPageCommandIsAnsweredAndABadSaveIsNotSaved()
    {
        Start();
        StandInWorld.Start();
        var scripts = PageScripts.Ran.Count;
        // load yields the scroll script, and load|data yields the scroll script and then the data
        // call. noscript yields only a log line, and each save yields a saved call: five scripts
        // in all.
        foreach (var command in new[] { "load", "load|data", "noscript", "grids|save|{}", "items|save|{\"ids\":" })
            PageInbox.Post(PageCommand.Prefix + command);
        Frames(1);
        var ran = PageScripts.Ran.Skip(scripts).ToList();
        Assert.Equal(5, ran.Count);
        Assert.Equal([BagScroll.Script(true), BagScroll.Script(true)], ran[..2]);
        Assert.StartsWith("window.__slpackrat&&window.__slpackrat.data(", ran[2]);
        Assert.Equal(TabsPage.SavedCall(TabsPage.GridsKind, true, Texts.Saved(false)), ran[3]);
        // The items payload is cut-off JSON, so it is answered as not saved.
        Assert.StartsWith("window.__slpackrat&&window.__slpackrat.saved(\"items\",false,\"Not saved: ", ran[4]);
        Assert.Contains("the settings page has no script, so its tabs cannot be used", _log);
    }

    [Fact]
    public void TheScrollBarsSettingIsPushedToThePage()
    {
        var plugin = Start("Scroll bars = false\n");
        // The setting is pushed once at load and again as soon as it changes, with no frame run in
        // between.
        Assert.Equal(BagScroll.Script(false), PageScripts.Ran[^1]);
        plugin.Config.Bind("Pack Rat", "Scroll bars", false, "").Value = true;
        Assert.Equal(BagScroll.Script(true), PageScripts.Ran[^1]);
    }

    [Fact]
    public void OverflowOnTheFloorIsAWarningAndAnUninstallPrepRunASuccessThatKeepsTheGamesValues()
    {
        Start();
        var (world, _) = StandInWorld.Start(canBuild: false);
        world._ItemManager!.LoadItemsFromSave(new([StandInWorld.Item(1), StandInWorld.Item(2)]));
        Frames(3);
        Assert.Equal(ToastKind.Warning, Toasts.Shown[^1].Kind);
        // Called here so the second Start begins with the game unpatched; xUnit calls it again at
        // the end for the second plug-in.
        Dispose();

        Start("Carry weight = 2\nUninstall prep = true\n");
        (world, _) = StandInWorld.Start(canBuild: false);
        // With uninstall prep the game's own limit of 1000 stays, despite Carry weight 2.
        Assert.Equal(1000, ExiledToolkit.Game.GameSingleton.Existing<ConfigManager>()!._Config_Bag_Dict![StandInWorld.PlayerBag]._Burden_k__BackingField);
        world._ItemManager!.LoadItemsFromSave(new([StandInWorld.Item(1), StandInWorld.Item(2)]));
        Frames(3);
        // Uninstall prep reports Success even though the overflow went on the floor.
        Assert.Equal(ToastKind.Success, Toasts.Shown[^1].Kind);
    }
}
