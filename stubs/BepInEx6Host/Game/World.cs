// Stand-in for the game's GameCore.HotUpdate.Battle.Logic world: the running world with its
// managers, the items, the floor drop and the player's agent parts. It holds real state for
// the plug-in to work on; the game's own logic is not rebuilt. Not the game.
using System.Runtime.CompilerServices;
using ExiledToolkit.Game;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>The running world; it becomes the live one when it starts.</summary>
public sealed class BattleLogicWorld
{
    public AgentManager? _AgentManager;
    public ItemManager? _ItemManager;
    public DropItemManager? _DropItemManager;

    /// <summary>Starts the world: makes its managers and registers it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        _AgentManager = new AgentManager();
        _ItemManager = new ItemManager(this);
        _DropItemManager = new DropItemManager();
        GameSingleton.Register(this);
    }
}

/// <summary>One stack of items; owned by a bag, a shopping bag or a floor pile (an id of zero or below).</summary>
public sealed class ItemData
{
    public long InstanceId { get; set; }
    public long _OwnerId_k__BackingField;
    public long OwnerId { get => _OwnerId_k__BackingField; set => _OwnerId_k__BackingField = value; }
    public int _ItemConfigId_k__BackingField;
    public int _ItemCount_k__BackingField = 1;
    public Vector2Int _ItemSize_k__BackingField;
    public Vector2Int _BagPos_k__BackingField;
}

/// <summary>Drops items on the floor, each onto a pile of its own.</summary>
public sealed class DropItemManager
{
    private long _lastPile;
    public readonly Il2Cpp.List<ItemData> _FloorItems = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryDropOverflowItemData(ItemData itemData, long intendedOwnerId)
    {
        if (itemData == null) return false;
        itemData.OwnerId = --_lastPile;
        itemData._BagPos_k__BackingField = default;
        _FloorItems.Add(itemData);
        return true;
    }
}

public abstract class AgentComponent;

public class Agent
{
    public readonly List<AgentComponent> Components = [];
}

/// <summary>The player.</summary>
public sealed class LeadingRole : Agent
{
    /// <summary>How often the shopping bags were pushed to the game's UI store.</summary>
    public int DoorBoxPushes { get; private set; }

    public void PushDoorBoxToRedux() => DoorBoxPushes++;
}

public static class AgentTools
{
    public static T? GetAgentComponent<T>(Agent agent) where T : AgentComponent =>
        agent?.Components.OfType<T>().FirstOrDefault();
}

public sealed class TransformComponent : AgentComponent
{
    public Vector3 Position;
}

/// <summary>An agent's bag, with the weight limit read from the bag table when it was made.</summary>
public sealed class BagComponent(int bagConfigId) : AgentComponent
{
    public int _BagConfigId_k__BackingField = bagConfigId;
    public int _Burden_k__BackingField = Tables.Bag(bagConfigId)?._Burden_k__BackingField ?? 0;
}

/// <summary>The limits a new shopping bag gets, read from the shopping bag's table row when made.</summary>
public sealed class BagStateComponent : AgentComponent
{
    public int _BagBurden_k__BackingField = Tables.Bag(BuildComponent.DoorBoxBagId)?._Burden_k__BackingField ?? 0;
    public int _MaxSlotCount_k__BackingField = Tables.Bag(BuildComponent.DoorBoxBagId)?._Size_k__BackingField is { Count: >= 2 } s ? s[0] * s[1] : 0;
}

/// <summary>Puts furniture down; a shopping bag becomes a bag owner of the item manager.</summary>
public sealed class BuildComponent : AgentComponent
{
    public const int DoorBoxBagId = 1023;
    private static long _lastFurniture;

    /// <summary>The new furniture's id, or 0 when there is no running world.</summary>
    public long CreateBagFurniture(int furnitureId, Vector3 position, bool isFree, int box)
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        if (world?._AgentManager == null || world._ItemManager == null) return 0L;
        var furniture = new BagFurniture(++_lastFurniture, furnitureId, position);
        world._AgentManager.DoorBoxes[box] = furniture;
        world._ItemManager.AddBag(VehicleConfig.GetBoxOwnerId(box), DoorBoxBagId);
        return furniture.Id;
    }
}

public sealed record BagFurniture(long Id, int FurnitureId, Vector3 Position);

public sealed class AgentManager
{
    public Il2Cpp.List<Agent>? _agentList_k__BackingField = new();
    internal readonly Dictionary<int, BagFurniture> DoorBoxes = [];

    public LeadingRole? GetLeadingRole() => _agentList_k__BackingField?.OfType<LeadingRole>().FirstOrDefault();

    public BagFurniture? FindDoorBoxFurniture(int box) => DoorBoxes.GetValueOrDefault(box);
}

internal static class Tables
{
    internal static Config_Bag? Bag(int id) =>
        GameSingleton.Existing<ConfigManager>()?._Config_Bag_Dict?.GetValueOrDefault(id);
}
