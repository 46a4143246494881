/*
 * Starts the plug-in through the test World and drives it with key presses and frames. K sorts
 * carried items into nearby chests holding the same item, and Shift+K opens an editable preview.
 * Chests held by another peer go through an ownership pass that waits for the grant, and start-up
 * moves a config over from the legacy file name. Contents gives an inventory as name:amount text,
 * so each assert reads the result of one pass.
 */
using UnityEngine;
using static PackRatPlugin.Tests.World;

namespace PackRatPlugin.Tests;

/// <summary>The plug-in's jobs, started and driven as BepInEx and the game do.</summary>
public sealed class PluginTests : IDisposable
{
    private readonly World _world = new();
    private Inventory Pack => _world.Player.GetInventory();

    public void Dispose() => _world.Dispose();

    [Fact]
    public void K_sorts_carried_items_into_the_chests_holding_the_same_item()
    {
        var woodChest = _world.Chest(3).GetInventory();
        woodChest.AddItem(Item("wood", 20), 0, 0);
        var emptyChest = _world.Chest(4).GetInventory();
        Pack.AddItem(Item("wood", 30), 0, 1);
        Pack.AddItem(Item("stone", 7), 1, 1);
        _world.Plugin();

        Press(KeyCode.K);

        // The first chest already holds wood, so 20 + 30 = 50. The empty chest takes nothing, and
        // the stone stays because no chest holds stone.
        Assert.Equal("wood:50", Contents(woodChest));
        Assert.Equal("", Contents(emptyChest));
        Assert.Equal("stone:7", Contents(Pack));
    }

    [Fact]
    public void Shift_K_previews_editable_amounts_and_confirming_deposits_those_amounts()
    {
        var chest = _world.Chest(3).GetInventory();
        chest.AddItem(Item("flint", 1), 0, 0);
        Pack.AddItem(Item("flint", 30), 0, 1);
        _world.Plugin();

        Press(KeyCode.LeftShift, KeyCode.K);
        // A row shows selection, item name, carried amount, amount kept and the editable quantity.
        Assert.Contains("[x]  $item_flint  30  0  [30]", GUI.Shown);
        GUI.Type("PackRatQuantity:$item_flint", "12");
        MonoBehaviour.RunFrame(0.1f);
        GUI.Click("Deposit selected");
        MonoBehaviour.RunFrame(0.1f);
        // The deposit waits: after the confirming frame the chest still holds 1, and 0.3 s later
        // 12 have moved, giving 1 + 12 = 13 and 30 − 12 = 18.
        Assert.Equal("flint:1", Contents(chest));
        MonoBehaviour.RunFrame(0.3f);

        Assert.Equal("flint:13", Contents(chest));
        Assert.Equal("flint:18", Contents(Pack));
    }

    [Fact]
    public void The_ownership_pass_asks_the_peer_holding_a_chest_and_skips_a_chest_it_may_not_open()
    {
        var remote = _world.Chest(3, owner: 2);
        remote.GetInventory().AddItem(Item("resin", 5), 0, 0);
        var locked = _world.Chest(4, owner: 3);
        locked.m_privateTo = 9;
        locked.GetInventory().AddItem(Item("resin", 5), 0, 0);
        Pack.AddItem(Item("resin", 20), 0, 1);
        _world.Plugin();

        // The remote chest is untouched until the ownership grant arrives over the following
        // frames; the private chest is skipped.
        Press(KeyCode.K);
        Assert.Equal("resin:5", Contents(remote.GetInventory()));
        MonoBehaviour.RunFrame(0.3f);

        Assert.Equal("resin:25", Contents(remote.GetInventory()));
        Assert.Equal("resin:5", Contents(locked.GetInventory()));
        Assert.False(InventoryGui.IsVisible());
        Assert.Contains("PackRat ownership: requested=1, granted and synchronized=1, skipped=1", _world.Lines);
    }

    [Fact]
    public void A_legacy_config_is_copied_to_Packrat_cfg_and_read_when_no_current_one_exists()
    {
        // Only the legacy file exists, so its value 0 is read through a copy named Packrat.cfg,
        // and the legacy file is kept.
        var legacy = Path.Combine(_world.ConfigDir, "com.yourname.packrat.cfg");
        File.WriteAllText(legacy, "[Sort]\nProtectSlots = 0\n");

        var plugin = _world.Plugin();

        Assert.Equal(0, plugin.Config.Bind("Sort", "ProtectSlots", 8, "").Value);
        Assert.True(File.Exists(legacy));
        Assert.Contains("ProtectSlots = 0", File.ReadAllText(Path.Combine(_world.ConfigDir, "Packrat.cfg")));
    }

    [Fact]
    public void Migration_never_replaces_a_current_config_and_a_failed_one_disables_the_plug_in()
    {
        var current = Path.Combine(_world.ConfigDir, "Packrat.cfg");
        File.WriteAllText(Path.Combine(_world.ConfigDir, "com.yourname.packrat.cfg"), "[Sort]\nProtectSlots = 0\n");
        File.WriteAllText(current, "[Sort]\nProtectSlots = 4\n");
        Assert.Equal(4, _world.Plugin().Config.Bind("Sort", "ProtectSlots", 8, "").Value);

        File.Delete(current);
        // A folder in place of the current file makes migration fail, which disables the plug-in
        // and logs the failure.
        Directory.CreateDirectory(current);

        Assert.False(_world.Plugin().enabled);
        Assert.Contains(_world.Lines, line => line.StartsWith("PackRat configuration migration failed; sorting disabled."));
    }

    [Fact]
    public void The_key_starts_at_most_one_sort_a_second()
    {
        var chest = _world.Chest(3).GetInventory();
        chest.AddItem(Item("wood", 1), 0, 0);
        _world.Plugin();
        Press(KeyCode.K);
        Pack.AddItem(Item("wood", 5), 0, 1);

        // Holding K for half a second after the first press starts no second sort; the later press
        // does, giving 1 + 5 = 6.
        Input.Press(KeyCode.K);
        MonoBehaviour.RunFrame(0.5f);
        Input.Release(KeyCode.K);
        Assert.Equal("wood:1", Contents(chest));
        Press(KeyCode.K);
        Assert.Equal("wood:6", Contents(chest));
    }

    [Fact]
    public void An_ownership_pass_is_cancelled_when_the_player_moves_away_and_sorts_nothing()
    {
        var remote = _world.Chest(3, owner: 2);
        remote.GetInventory().AddItem(Item("resin", 5), 0, 0);
        Pack.AddItem(Item("resin", 20), 0, 1);
        _world.Plugin();

        Press(KeyCode.K);
        // Moving 5 units away before the grant arrives cancels the pass, so nothing is deposited.
        _world.Player.transform.position = new Vector3(0, 0, 5);
        MonoBehaviour.RunFrame(0.3f);

        Assert.Equal("resin:5", Contents(remote.GetInventory()));
        Assert.Contains("PackRat ownership pass cancelled: player moved, opened a menu or became unavailable", _world.Lines);
    }
}
