using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace PackRat.Tests;

/// <summary>Starts the stand-in game as the tests need it: its tables and a running world with the player.</summary>
static class StandInWorld
{
    public const int PlayerBag = 7, ItemId = 3;
    public const long PlayerOwner = 1;

    /// <summary>The player's 2 by 2 bag, a 4 by 5 shopping bag and a 2 by 2 item of 500 g.</summary>
    public static (BattleLogicWorld World, LeadingRole Player) Start(bool canBuild = true)
    {
        var config = new ConfigManager();
        config._Config_Bag_Dict![PlayerBag] = new Config_Bag { _ID_k__BackingField = PlayerBag, _Burden_k__BackingField = 1000, _Size_k__BackingField = new([2, 2]) };
        config._Config_Bag_Dict[BuildComponent.DoorBoxBagId] = new Config_Bag { _ID_k__BackingField = BuildComponent.DoorBoxBagId, _Burden_k__BackingField = 5000, _Size_k__BackingField = new([4, 5]) };
        config._Config_Item_Dict![ItemId] = new Config_Item { _ID_k__BackingField = ItemId, _weight_k__BackingField = 500, _Size_k__BackingField = new([2, 2]) };
        var world = new BattleLogicWorld();
        world.Initialize();
        var player = new LeadingRole();
        player.Components.Add(new TransformComponent());
        player.Components.Add(new BagComponent(PlayerBag));
        if (canBuild) player.Components.Add(new BuildComponent());
        world._AgentManager!._agentList_k__BackingField!.Add(player);
        world._ItemManager!.AddBag(PlayerOwner, PlayerBag);
        return (world, player);
    }

    /// <summary>A saved item of the player's bag, as the item load gets it.</summary>
    public static ItemData Item(long id) =>
        new() { InstanceId = id, OwnerId = PlayerOwner, _ItemConfigId_k__BackingField = ItemId };
}
