/*
 * Tests for the PackRat sorter, which moves stacks from the player's pack into nearby chests that
 * already hold the same item. Each test builds a fresh World, places chests, fills slots, runs
 * SortOnce or a query method, and reads the result back through Contents as "name:count" in slot
 * order. The second and third arguments of SortOnce are an optional approved chest set and an
 * optional per-item limit table. Both null means no narrowing.
 */
using static PackRatPlugin.Tests.World;

namespace PackRatPlugin.Tests;

public sealed class SorterTests : IDisposable
{
    /// <summary>
    /// A new scene for each test instance; Dispose tears it down so that chests from one test never
    /// reach the next.
    /// </summary>
    private readonly World _world = new();
    private Inventory Pack => _world.Player.GetInventory();

    public void Dispose() => _world.Dispose();

    [Fact]
    public void Items_go_only_to_chests_holding_the_same_item_topping_up_before_new_slots()
    {
        var woodChest = _world.Chest(3).GetInventory();
        woodChest.AddItem(Item("wood", 40), 0, 0);
        var resinChest = _world.Chest(4).GetInventory();
        resinChest.AddItem(Item("resin", 5), 0, 0);
        Pack.AddItem(Item("wood", 30), 2, 1);
        Pack.AddItem(Item("stone", 7), 3, 1);

        // Wood tops the 40-stack up to the default cap of 50, moving 10. The remaining 20 opens a
        // new slot. Stone has no chest holding stone, so it stays in the pack.
        _world.Sorter().SortOnce(_world.Player, null, null);

        Assert.Equal("wood:50 wood:20", Contents(woodChest));
        Assert.Equal("resin:5", Contents(resinChest));
        Assert.Equal("stone:7", Contents(Pack));
        Assert.Equal("PackRat: stored 30 item(s)", _world.Player.m_messages.Single());
    }

    [Fact]
    public void Keep_amounts_count_protected_slots_which_never_move_unless_protection_is_off()
    {
        // The keep rule names the display word "Wood", so it only matches once item_wood is
        // localized to that word.
        Localization.instance.AddWord("item_wood", "Wood");
        _world.Cfg.KeepAmounts.Value = "Wood=10";
        var chest = _world.Chest(3).GetInventory();
        chest.AddItem(Item("wood", 1), 0, 0);
        Pack.AddItem(Item("wood", 5), 0, 0);
        Pack.AddItem(Item("wood", 20), 2, 1);

        // The 5 wood in slot (0,0) count toward the keep of 10, so only 5 more are held back from
        // the 20 and 15 move (1 becomes 16).
        _world.Sorter().SortOnce(_world.Player, null, null);
        Assert.Equal("wood:5 wood:5", Contents(Pack));
        Assert.Equal("wood:16", Contents(chest));

        _world.Cfg.DepositProtectedItems.Value = true;
        // With protection off, both the slot and the keep amount are ignored, and all 10 move (16
        // becomes 26).
        _world.Sorter().SortOnce(_world.Player, null, null);
        Assert.Equal("", Contents(Pack));
        Assert.Equal("wood:26", Contents(chest));
    }

    [Fact]
    public void Stack_cap_is_the_smaller_stack_size_or_the_override_and_new_slots_can_be_refused()
    {
        var chest = _world.Chest(3).GetInventory();
        chest.AddItem(Item("wood", 40), 0, 0);
        Pack.AddItem(Item("wood", 30), 2, 1);
        var sorter = _world.Sorter();
        // With stack sizes 50 and 20, the smaller one, 20, is the cap.
        Assert.Equal(20, sorter.Cap(Item("wood", 1, 50), Item("wood", 1, 20)));

        _world.Cfg.StackCapOverride.Value = 45;
        _world.Cfg.AllowNewSlots.Value = false;
        // The override raises the cap to 45, so the chest takes 5. With new slots refused, the
        // other 25 stay.
        sorter.SortOnce(_world.Player, null, null);

        Assert.Equal("wood:45", Contents(chest));
        Assert.Equal("wood:25", Contents(Pack));
    }

    [Fact]
    public void Limits_cap_each_item_and_leave_items_they_do_not_name()
    {
        var chest = _world.Chest(3).GetInventory();
        chest.AddItem(Item("wood", 1), 0, 0);
        chest.AddItem(Item("stone", 1), 1, 0);
        Pack.AddItem(Item("wood", 30), 2, 1);
        Pack.AddItem(Item("stone", 7), 3, 1);

        // A limit table moves only the items it names, and no more than their limit. Here 12 of
        // the 30 wood move, and stone is left alone.
        _world.Sorter().SortOnce(_world.Player, null, new Dictionary<string, int> { ["$item_wood"] = 12 });

        Assert.Equal("wood:18 stone:7", Contents(Pack));
        Assert.Equal("wood:13 stone:1", Contents(chest));
    }

    [Fact]
    public void Only_owned_chests_are_used_and_an_approved_set_narrows_them()
    {
        var owned = _world.Chest(3).GetInventory();
        var remote = _world.Chest(4, owner: 2).GetInventory();
        var notApproved = _world.Chest(5);
        foreach (var inv in new[] { owned, remote, notApproved.GetInventory() }) inv.AddItem(Item("wood", 49), 0, 0);
        Pack.AddItem(Item("wood", 3), 2, 1);
        _world.Cfg.AllowNewSlots.Value = false;
        var sorter = _world.Sorter();

        // An empty approved set allows no chest, which differs from null.
        sorter.SortOnce(_world.Player, [], null);
        Assert.Equal("wood:3", Contents(Pack));

        var approved = FindChests().Where(c => c.GetInventory() != notApproved.GetInventory()).ToHashSet();
        // Only the owned, approved chest takes the 1 wood that fills it. The chest owned by peer 2
        // never counts, and new slots are off.
        sorter.SortOnce(_world.Player, approved, null);
        Assert.Equal(["wood:50", "wood:49", "wood:49"], new[] { owned, remote, notApproved.GetInventory() }.Select(Contents));

        sorter.SortOnce(_world.Player, null, null);
        Assert.Equal("wood:50", Contents(notApproved.GetInventory()));
        Assert.Equal("wood:1", Contents(Pack));
    }

    [Fact]
    public void A_chest_is_useful_stock_only_with_room_for_a_movable_item_of_its_type()
    {
        var chest = _world.Chest(3);
        chest.GetInventory().AddItem(Item("wood", 50), 0, 0);
        Pack.AddItem(Item("wood", 5), 0, 0);
        var sorter = _world.Sorter();

        // The only wood sits in slot (0,0), which cannot move, and the chest's stack is full.
        Assert.False(sorter.HasUsefulStock(_world.Player, chest, null));
        Pack.AddItem(Item("wood", 5), 2, 1);
        Assert.True(sorter.HasUsefulStock(_world.Player, chest, null));
        // A limit table that names only stone makes wood count as unmovable.
        Assert.False(sorter.HasUsefulStock(_world.Player, chest, new Dictionary<string, int> { ["$item_stone"] = 5 }));
        _world.Cfg.AllowNewSlots.Value = false;
        Assert.False(sorter.HasUsefulStock(_world.Player, chest, null));
    }

    [Fact]
    public void Compaction_closes_gaps_after_the_protected_slots_and_leaves_gear()
    {
        _world.Cfg.CompactInventory.Value = true;
        var sword = Item("sword", 1, 1);
        Pack.AddItem(sword, 3, 2);
        Pack.AddItem(Item("stone", 7), 5, 2);

        // No chests exist, so compaction runs alone. Stone moves to (0,1), the first slot after
        // row 0, and the stack-of-one sword keeps (3,2).
        _world.Sorter().SortOnce(_world.Player, null, null);

        Assert.Equal((0, 1), (Pack.GetAllItems()[1].m_gridPos.x, Pack.GetAllItems()[1].m_gridPos.y));
        Assert.Equal((3, 2), (sword.m_gridPos.x, sword.m_gridPos.y));
        Assert.Equal("PackRat: nothing to store", _world.Player.m_messages.Single());
    }

    [Fact]
    public void A_loaded_shared_chest_add_on_is_detected_by_its_guid()
    {
        Assert.False(PackRat.Sorter.SharedChestModInstalled());
        // The GUID entry is removed in finally because PluginInfos is static, and a leftover entry
        // would change later tests.
        BepInEx.Bootstrap.Chainloader.PluginInfos["com.someone.Shared Chests"] = new(new("com.someone.Shared Chests", "Chests", "1.0"));
        try { Assert.True(PackRat.Sorter.SharedChestModInstalled()); }
        finally { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("com.someone.Shared Chests"); }
    }

    private static Container[] FindChests() => UnityEngine.Object.FindObjectsOfType<Container>();
}
