// Stand-in for the game's GameCore.HotUpdate config tables: the tables the game reads its
// bags, items, global settings and effects from, filled by whoever starts the stand-in game.
// Not the game.
using ExiledToolkit.Game;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate;

public sealed class Config_Bag
{
    public int _ID_k__BackingField;
    /// <summary>The bag's weight limit.</summary>
    public int _Burden_k__BackingField;
    /// <summary>Width and height in cells.</summary>
    public Il2Cpp.List<int>? _Size_k__BackingField;
}

public sealed class Config_Item
{
    public int _ID_k__BackingField;
    public int _Category_k__BackingField;
    public int _SubCategory_k__BackingField;
    /// <summary>Grams of one piece.</summary>
    public int _weight_k__BackingField;
    public Il2Cpp.List<int>? _Size_k__BackingField;
}

public sealed class Config_GlobalSetting
{
    public float _Params2_k__BackingField;
}

public sealed class Config_Effect
{
    public float _FloatValue0_k__BackingField;
}

/// <summary>The game's tables; the one made last is the live one.</summary>
public sealed class ConfigManager
{
    public Il2Cpp.Dictionary<int, Config_Bag>? _Config_Bag_Dict = new();
    public Il2Cpp.Dictionary<int, Config_Item>? _Config_Item_Dict = new();
    public Il2Cpp.Dictionary<string, Config_GlobalSetting>? _Config_GlobalSetting_Dict = new();
    public Il2Cpp.Dictionary<int, Config_Effect>? _Config_Effect_Dict = new();
    /// <summary>The bag sizes as read once from the bag table; null until read again.</summary>
    public Il2Cpp.Dictionary<int, UnityEngine.Vector2Int>? _bagSizeSet;

    public ConfigManager() => GameSingleton.Register(this);

    /// <summary>A bag's size in cells, read through the cache; 0 by 0 for an unknown bag.</summary>
    public UnityEngine.Vector2Int BagSize(int bagId)
    {
        if (_bagSizeSet == null)
        {
            _bagSizeSet = new();
            foreach (var bag in _Config_Bag_Dict?.Values ?? Enumerable.Empty<Config_Bag>())
                if (bag._Size_k__BackingField is { Count: >= 2 } size)
                    _bagSizeSet[bag._ID_k__BackingField] = new(size[0], size[1]);
        }
        return _bagSizeSet.TryGetValue(bagId, out var found) ? found : default;
    }

    /// <summary>An item's size in cells from the item table; 1 by 1 when it has none.</summary>
    public UnityEngine.Vector2Int ItemSize(int itemId) =>
        _Config_Item_Dict != null && _Config_Item_Dict.TryGetValue(itemId, out var item)
            && item._Size_k__BackingField is { Count: >= 2 } size ? new(size[0], size[1]) : new(1, 1);

    /// <summary>Grams of one piece from the item table; 0 for an unknown item.</summary>
    public int ItemGrams(int itemId) =>
        _Config_Item_Dict != null && _Config_Item_Dict.TryGetValue(itemId, out var item)
            ? item._weight_k__BackingField : 0;
}

/// <summary>The keys of the global settings table, and the values the game read from it.</summary>
public static class GameKey
{
    public static string? Key_GlobalSetting_BagOverweight = "BagOverweight";
    /// <summary>The overweight threshold as last read; 0 until the game reads it.</summary>
    public static float _GlobalSetting_BagOverweight;
}

/// <summary>The owner ids of the player's shopping bags.</summary>
public static class VehicleConfig
{
    private const long BoxOwnerBase = 900000;
    private const int BoxCount = 2;

    public static long GetBoxOwnerId(int box) => BoxOwnerBase + box;

    public static bool IsBoxOwner(long ownerId) => ownerId >= BoxOwnerBase && ownerId < BoxOwnerBase + BoxCount;
}
