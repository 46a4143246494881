// Stand-in for the game's GameCore.HotUpdate.Battle.Logic.ItemManager: every item of the
// running world, which bag holds it, where it sits in that bag and what each bag weighs.
// Real state, kept plainly; not the game's own logic.
using System.Runtime.CompilerServices;
using ExiledToolkit.Game;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.Battle.Logic;

public sealed class ItemManager(BattleLogicWorld world)
{
    private const long MaterialRackOwnerBase = 800000;
    private const int MaterialRackCount = 100;

    public Il2Cpp.Dictionary<long, ItemData>? _Cache_k__BackingField = new();
    public Il2Cpp.Dictionary<long, Il2Cpp.List<ItemData>>? _OwnerCache_k__BackingField = new();
    private readonly Dictionary<long, int> _bagOf = [];
    private readonly Dictionary<long, int> _weightOf = [];

    /// <summary>The bags pushed to the game's UI, in order.</summary>
    public List<long> SyncedBags { get; } = [];

    private static ConfigManager? Config => GameSingleton.Existing<ConfigManager>();

    public static bool IsMaterialRackOwner(long owner) =>
        owner >= MaterialRackOwnerBase && owner < MaterialRackOwnerBase + MaterialRackCount;

    /// <summary>Makes <paramref name="owner"/> a bag of the given bag table row.</summary>
    public void AddBag(long owner, int bagConfigId)
    {
        _bagOf[owner] = bagConfigId;
        if (!_OwnerCache_k__BackingField!.ContainsKey(owner)) _OwnerCache_k__BackingField[owner] = new();
    }

    public Vector2Int GetOwnerBagSize(long owner) =>
        _bagOf.TryGetValue(owner, out int bag) && Config is { } config ? config.BagSize(bag) : default;

    public int GetOwnerBagWeight(long owner) => _weightOf.GetValueOrDefault(owner);

    public ItemData? GetItemData(long id) => _Cache_k__BackingField!.GetValueOrDefault(id);

    public Il2Cpp.List<ItemData>? GetItemDataList(long owner) => _OwnerCache_k__BackingField!.GetValueOrDefault(owner);

    public int GetItemActualWeight(ItemData item) =>
        (Config?.ItemGrams(item._ItemConfigId_k__BackingField) ?? 0) * item._ItemCount_k__BackingField;

    public void UpdateOwnerBagWeight(long owner, int change, int itemConfigId, int count) =>
        _weightOf[owner] = GetOwnerBagWeight(owner) + change;

    public void SyncSingleBag(long owner) => SyncedBags.Add(owner);

    public void AddItemToOwnerCache(long owner, ItemData item, bool sync)
    {
        item.OwnerId = owner;
        _Cache_k__BackingField![item.InstanceId] = item;
        if (!_OwnerCache_k__BackingField!.TryGetValue(owner, out var list))
            _OwnerCache_k__BackingField[owner] = list = new();
        list.Add(item);
        UpdateOwnerBagWeight(owner, GetItemActualWeight(item), item._ItemConfigId_k__BackingField, item._ItemCount_k__BackingField);
        if (sync) SyncSingleBag(owner);
    }

    public void RemoveItemFromOwnerCache(long owner, long id, bool sync)
    {
        var list = GetItemDataList(owner);
        int at = list?.FindIndex(item => item.InstanceId == id) ?? -1;
        if (at < 0) return;
        var item = list![at];
        list.RemoveAt(at);
        UpdateOwnerBagWeight(owner, -GetItemActualWeight(item), item._ItemConfigId_k__BackingField, item._ItemCount_k__BackingField);
        if (sync) SyncSingleBag(owner);
    }

    /// <summary>Puts the item at a cell of its bag; refused when it would stick out of the bag.</summary>
    public bool SetBagPosSafe(ItemData item, Vector2Int pos, bool sync)
    {
        if (!Inside(GetOwnerBagSize(item.OwnerId), item._ItemSize_k__BackingField, pos)) return false;
        item._BagPos_k__BackingField = pos;
        if (sync) SyncSingleBag(item.OwnerId);
        return true;
    }

    /// <summary>Moves an item into the first free cell of another bag; false when it has no room.</summary>
    public bool TryQuickMoveItem(long id, long fromOwner, long toOwner, bool sync, bool merge)
    {
        if (GetItemData(id) is not { } item || FreeCell(toOwner, item) is not { } cell) return false;
        RemoveItemFromOwnerCache(fromOwner, id, sync);
        item._BagPos_k__BackingField = cell;
        AddItemToOwnerCache(toOwner, item, sync);
        return true;
    }

    /// <summary>Reads saved items in with their sizes from the item table: each goes to its saved
    /// cell, else a free one, else the floor drop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItemsFromSave(Il2Cpp.List<ItemData> saved)
    {
        foreach (var item in saved)
        {
            long owner = item.OwnerId;
            item._ItemSize_k__BackingField = Config?.ItemSize(item._ItemConfigId_k__BackingField) ?? new(1, 1);
            _Cache_k__BackingField![item.InstanceId] = item;
            var cell = Free(owner, item, item._BagPos_k__BackingField) ? item._BagPos_k__BackingField : FreeCell(owner, item);
            if (cell is { } at)
            {
                item._BagPos_k__BackingField = at;
                AddItemToOwnerCache(owner, item, false);
            }
            else if (world._DropItemManager!.TryDropOverflowItemData(item, owner))
                AddItemToOwnerCache(item.OwnerId, item, false);
        }
    }

    private Vector2Int? FreeCell(long owner, ItemData item)
    {
        var area = GetOwnerBagSize(owner);
        for (int y = 0; y < area.y; y++)
            for (int x = 0; x < area.x; x++)
                if (Free(owner, item, new Vector2Int(x, y))) return new Vector2Int(x, y);
        return null;
    }

    private bool Free(long owner, ItemData item, Vector2Int at)
    {
        var size = item._ItemSize_k__BackingField;
        if (!Inside(GetOwnerBagSize(owner), size, at)) return false;
        foreach (var other in GetItemDataList(owner) ?? [])
        {
            if (other == item) continue;
            var (o, s) = (other._BagPos_k__BackingField, other._ItemSize_k__BackingField);
            if (at.x < o.x + s.x && o.x < at.x + size.x && at.y < o.y + s.y && o.y < at.y + size.y) return false;
        }
        return true;
    }

    private static bool Inside(Vector2Int area, Vector2Int size, Vector2Int at) =>
        at.x >= 0 && at.y >= 0 && size.x > 0 && size.y > 0 && at.x + size.x <= area.x && at.y + size.y <= area.y;
}
