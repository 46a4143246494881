/*
 * Drives Overflow through one save load. Items that no longer fit are held while StartLoad and
 * EndLoad bracket the load. Tick then places them once enough time has passed, and the Done event
 * reports the totals as Placed values. The second test calls Place directly to show the floor and
 * stay-where-it-was outcomes.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using PackRat.Adapters;

namespace PackRat.Tests;

/// <summary>
/// Joins the Game collection so these tests run one at a time, since Overflow keeps static state
/// that they all change.
/// </summary>
[Collection("Game")]
public class OverflowTests
{
    [Fact]
    public void LoadOverflowIsHeldAndGoesIntoAShoppingBagOnceTheWorldHasSettled()
    {
        var (world, player) = StandInWorld.Start();
        var items = world._ItemManager!;
        var placed = new List<Overflow.Placed>();
        Action<Overflow.Placed> done = placed.Add;
        // Done is a static event, so the handler is removed in finally; otherwise later tests
        // would also add to this list.
        Overflow.Done += done;
        try
        {
            Overflow.StartLoad();
            // Hold refuses an item given the box owner, so it is left for the game to handle.
            Assert.False(Overflow.Hold(StandInWorld.Item(9), VehicleConfig.GetBoxOwnerId(0)));   // meant for a shopping bag
            var fits = StandInWorld.Item(1);
            var over = StandInWorld.Item(2);
            items.LoadItemsFromSave(new([fits]));
            // This item goes straight into the cache at 2 by 2, the whole of the player's 2 by 2
            // bag, so it cannot fit beside the item already loaded.
            items._Cache_k__BackingField![2] = over;
            over._ItemSize_k__BackingField = new(2, 2);
            Assert.True(Overflow.Hold(over, StandInWorld.PlayerOwner));
            Overflow.EndLoad();

            // With the first tick at 10, the tick at 11.9 places nothing and the one at 12 places
            // the held item: a wait of two seconds on Tick's clock.
            Overflow.Tick(10);
            Overflow.Tick(11.9f);
            Assert.Empty(placed);
            Overflow.Tick(12);
            // Placed counts bag, floor and stayed in that order, so this is one item in the
            // shopping bag.
            Assert.Equal([new Overflow.Placed(1, 0, 0)], placed);
            Assert.Equal(VehicleConfig.GetBoxOwnerId(0), over.OwnerId);
            Assert.NotNull(world._AgentManager!.FindDoorBoxFurniture(0));
            Assert.Equal(1, player.DoorBoxPushes);
            Assert.True(Overflow.IsIdle);
            Assert.False(Overflow.Hold(StandInWorld.Item(3), StandInWorld.PlayerOwner));   // no load running
        }
        finally { Overflow.Done -= done; }
    }

    [Fact]
    public void WithoutAShoppingBagItGoesOnTheFloorTheGamesWay()
    {
        var (world, player) = StandInWorld.Start(canBuild: false);
        var items = world._ItemManager!;
        var over = StandInWorld.Item(2);
        var gone = StandInWorld.Item(3);
        items.AddItemToOwnerCache(StandInWorld.PlayerOwner, over, false);

        // Without a BuildComponent there is no shopping bag, so the item in the player's cache
        // goes on the floor; the second item was never in the cache and is not counted.
        Assert.Equal(new Overflow.Placed(0, 1, 0), Overflow.Place(world, player, [over, gone]));
        Assert.True(over.OwnerId < 0);
        Assert.Same(over, Assert.Single(items.GetItemDataList(over.OwnerId)!));
        Assert.Empty(items.GetItemDataList(StandInWorld.PlayerOwner)!);
        Assert.Equal(0, player.DoorBoxPushes);

        // With no drop manager the item cannot be dropped, so it is counted as staying where it
        // was.
        world._DropItemManager = null;
        Assert.Equal(new Overflow.Placed(0, 0, 1), Overflow.Place(world, player, [over]));
    }
}
