/*
 * Checks GameApi's rules on their own against the test World: why an item is left out of sorting,
 * how much of an item is kept, and why a chest is refused. Each step changes one thing on the
 * item, config or chest so that the next reason in the order shows.
 */
using PackRat;
using static PackRatPlugin.Tests.World;

namespace PackRatPlugin.Tests;

public sealed class GameApiTests : IDisposable
{
    private readonly World _world = new();

    public void Dispose() => _world.Dispose();

    /// <summary>
    /// The extra names are passed as the list of foods now active.
    /// </summary>
    private string Skip(ItemDrop.ItemData item, params string[] active) => GameApi.ItemSkipReason(_world.Cfg, item, [.. active]);

    [Fact]
    public void Items_are_eligible_by_kind_food_settings_exclusions_and_allowlist()
    {
        var berries = Item("raspberries", 5);
        berries.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        berries.m_shared.m_food = 7;
        var tool = Item("hammer", 1, 1);
        var arrows = Item("arrows", 5);
        arrows.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        var equipped = Item("wood", 5);
        equipped.m_equipped = true;

        // A consumable with food value sorts unless its name is among the active foods or edible
        // produce is turned off.
        Assert.Null(Skip(Item("wood", 5)));
        Assert.Equal("equipped", Skip(equipped));
        Assert.Equal("not stackable", Skip(tool));
        Assert.Equal("protected category: Misc", Skip(arrows));
        Assert.Null(Skip(berries));
        Assert.Equal("currently active food", Skip(berries, "$item_raspberries"));
        _world.Cfg.SortEdibleProduce.Value = false;
        Assert.Equal("edible produce disabled", Skip(berries));

        var stone = Item("stone", 5);
        stone.m_dropPrefab = new UnityEngine.GameObject("Stone");
        // The pattern sto* matches the drop prefab name Stone despite the difference in case.
        _world.Cfg.ExcludedItems.Value = "sto*";
        Assert.Equal("excluded by config", Skip(stone));
        _world.Cfg.ExcludedItems.Value = "";
        // With the allowlist on, resin is refused while stone passes.
        _world.Cfg.UseAllowlist.Value = true;
        Assert.Equal("not on allowlist", Skip(Item("resin", 5)));
        Assert.Null(Skip(stone));
    }

    [Fact]
    public void The_kept_amount_is_the_largest_set_for_any_of_the_items_names()
    {
        Localization.instance.AddWord("item_finewood", "Fine Wood");
        var wood = Item("finewood", 5);
        wood.m_dropPrefab = new UnityEngine.GameObject("FineWood");
        // Names may be the display name, the $item token or the prefab name. Entries with a
        // non-number, no = or no name are ignored, and the largest of 5, 8 and 3 wins.
        _world.Cfg.KeepAmounts.Value = "Fine Wood=5; $item_finewood = 8; FineWood=x; FineWood=3; bad; =4";

        Assert.Equal(8, GameApi.EffectiveKeep(_world.Cfg, wood));
        _world.Cfg.DepositProtectedItems.Value = true;
        // Depositing protected items brings the kept amount down to 0.
        Assert.Equal(0, GameApi.EffectiveKeep(_world.Cfg, wood));
    }

    [Fact]
    public void A_chest_is_refused_for_the_first_reason_found()
    {
        var chest = _world.Chest(3);
        // The range is 10, and requireOwner is on unless turned off.
        string Check(bool requireOwner = true) => GameApi.CheckChest(_world.Cfg, chest, _world.Player, 10f, true, requireOwner);
        Assert.Null(Check());

        chest.GetInventory().AddItem(Item("wood", 1), 0, 0);
        // The chest's ZDO item list now disagrees with the one item held locally, so the chest is
        // refused until a second item is added.
        GameApi.View(chest).GetZDO().Set(ZDOVars.s_items, [1, 2]);
        Assert.Equal("local inventory not synchronized", Check());
        chest.GetInventory().AddItem(Item("wood", 1), 1, 0);

        // Each later setup brings up a reason checked earlier. Read upward, the order is supported
        // chest, range, owner when required, in use, access, ward, synchronization.
        var ward = _world.Add(new UnityEngine.GameObject("guard_stone")).AddComponent<PrivateArea>();
        Assert.Equal("ward protected", Check());
        ward.m_permitted = true;
        chest.m_privateTo = 7;
        Assert.Equal("access denied or unavailable", Check());
        chest.SetInUse(true);
        Assert.Equal("in use", Check());
        GameApi.View(chest).GetZDO().SetOwner(2);
        Assert.Equal("owned by another peer", Check());
        // Without requireOwner the owner is not checked, so in use shows again.
        Assert.Equal("in use", Check(requireOwner: false));
        chest.transform.position = new UnityEngine.Vector3(11, 0, 0);
        Assert.Equal("out of range", Check());
        chest.gameObject.name = "piece_chest_modded(Clone)";
        Assert.Equal("not a supported chest", Check());
        // Adding the name without its (Clone) suffix makes the chest supported, so range is
        // reported again.
        _world.Cfg.AdditionalChests.Value = "piece_chest_modded";
        Assert.Equal("out of range", Check());
    }
}
