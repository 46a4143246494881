using ExiledToolkit.Game;
using GameCore.HotUpdate;
using PackRat.Core;

namespace PackRat.Adapters;

/// <summary>
/// Writes the player's numbers into the game's own tables, and reads them off
/// when asked. Those tables are the single source the game reads, so one write
/// reaches every reader.
/// </summary>
internal static class GameTables
{
    /// <summary>
    /// Filled only by Write, keyed by item id, and holds only items whose size differs.
    /// </summary>
    public static IReadOnlyDictionary<int, (Size Old, Size New)> ResizedItems => Resized;
    /// <summary>How many grid sizes the last write changed.</summary>
    public static int ChangedGrids { get; private set; }

    /// <summary>The game's own numbers, kept as the baseline every write is
    /// measured from.</summary>
    private static readonly GameValues<int, int> BagLimits = new();
    private static readonly GameValues<int, Size> BagSizes = new();
    private static readonly GameValues<int, Size> ItemSizes = new();
    private static readonly GameValues<int, int> ItemGrams = new();
    private static readonly GameValues<string, float> Overweight = new();
    private static readonly Dictionary<int, (Size Old, Size New)> Resized = [];

    /// <summary>The overweight slowdown's effect id.</summary>
    public const int OverweightEffectId = 200000004;

    /// <summary>
    /// Writes the numbers into the tables the game reads.
    /// </summary>
    public static string? Write(TableSettings settings)
    {
        ConfigManager? config = GameSingleton.Existing<ConfigManager>();
        var bags = config?._Config_Bag_Dict;
        var items = config?._Config_Item_Dict;
        // Empty tables count as not yet read in. On this early return, Resized and ChangedGrids
        // keep the values from the previous write.
        if (config == null || bags == null || items == null || bags.Count == 0 || items.Count == 0)
            return null;   // the tables are not read in yet

        int changedLimits = 0, changedGrids = 0, changedSizes = 0, changedWeights = 0;
        // Reset before the loops so callers see only this write's results.
        Resized.Clear();
        ChangedGrids = 0;
        foreach (var bag in bags.Values)
        {
            if (bag == null) continue;
            int id = bag._ID_k__BackingField;
            // The game's own number is the baseline every write is measured from.
            int limit = settings.Grids.LimitOf(id,
                BagLimits.Game(id, bag._Burden_k__BackingField), settings.CarryWeight);
            // Called for every bag, changed or not.
            BagLimits.Wrote(id, limit);
            if (limit != bag._Burden_k__BackingField)
            {
                bag._Burden_k__BackingField = limit;
                changedLimits++;
            }

            // A bag without a two-number size keeps its limit change but gets no grid change.
            if (Read(bag._Size_k__BackingField) is not Size size) continue;
            Size grid = settings.Grids.GridOf(id, BagSizes.Game(id, size));
            BagSizes.Wrote(id, grid);
            if (grid == size) continue;
            Put(bag._Size_k__BackingField, grid);
            changedGrids++;
        }

        // Cleared so a changed grid is read again.
        if (changedGrids > 0) config._bagSizeSet = null;
        ChangedGrids = changedGrids;

        foreach (var item in items.Values)
        {
            if (item == null) continue;
            // Category and subcategory go along so that settings can apply a rule to a whole group
            // of items.
            int id = item._ID_k__BackingField, category = item._Category_k__BackingField, sub = item._SubCategory_k__BackingField;
            int grams = settings.Items.GramsOf(id, category, sub,
                ItemGrams.Game(id, item._weight_k__BackingField), settings.ItemWeight);
            ItemGrams.Wrote(id, grams);
            if (grams != item._weight_k__BackingField)
            {
                item._weight_k__BackingField = grams;
                changedWeights++;
            }

            if (Read(item._Size_k__BackingField) is not Size raw) continue;
            Size size = settings.Items.SizeOf(id, category, sub, ItemSizes.Game(id, raw));
            ItemSizes.Wrote(id, size);
            if (size == raw) continue;
            Put(item._Size_k__BackingField, size);
            // Old is what the table held before this write. After an earlier write, that is not
            // the game's own size.
            Resized[id] = (raw, size);
            changedSizes++;
        }

        string overweight = WriteOverweight(config, settings);
        // The counts include only entries whose value differed from the table.
        return $"tables written: {changedLimits} weight limits, {changedGrids} grid sizes, {changedSizes} item sizes and {changedWeights} item weights changed of {bags.Count} inventories and {items.Count} items; {overweight}";
    }

    /// <summary>
    /// Every bag's id, the game's own size and weight limit.
    /// </summary>
    public static Dictionary<int, int[]> GameBags()
    {
        var rows = new Dictionary<int, int[]>();
        var bags = GameSingleton.Existing<ConfigManager>()?._Config_Bag_Dict;
        if (bags == null) return rows;
        foreach (var bag in bags.Values)
        {
            if (bag == null) continue;
            int id = bag._ID_k__BackingField;
            // Reports the baseline, not what is in the table now. A bag without a size shows as 0
            // by 0.
            Size size = Read(bag._Size_k__BackingField) is Size raw
                ? BagSizes.Game(id, raw) : new Size(0, 0);
            // Row layout: width, height, weight limit.
            rows[id] = [size.W, size.H, BagLimits.Game(id, bag._Burden_k__BackingField)];
        }
        return rows;
    }

    /// <summary>
    /// Every item's id, the game's own size and its weight in grams.
    /// </summary>
    public static Dictionary<int, int[]> GameItems()
    {
        var rows = new Dictionary<int, int[]>();
        var items = GameSingleton.Existing<ConfigManager>()?._Config_Item_Dict;
        if (items == null) return rows;
        foreach (var item in items.Values)
        {
            if (item == null) continue;
            int id = item._ID_k__BackingField;
            Size size = Read(item._Size_k__BackingField) is Size raw
                ? ItemSizes.Game(id, raw) : new Size(0, 0);
            // Row layout: width, height, grams.
            rows[id] = [size.W, size.H, ItemGrams.Game(id, item._weight_k__BackingField)];
        }
        return rows;
    }

    // Writes the overweight threshold and the slowdown, both worked out from
    // the game's own numbers.
    private static string WriteOverweight(ConfigManager config, TableSettings settings)
    {
        var globals = config._Config_GlobalSetting_Dict;
        var effects = config._Config_Effect_Dict;
        string? key = GameKey.Key_GlobalSetting_BagOverweight;
        // Both early returns leave the threshold and the slowdown untouched. When both are
        // missing, only the threshold message is returned.
        if (globals == null || key == null || !globals.TryGetValue(key, out var setting) || setting == null)
            return "the overweight threshold is not in the table, the slowdown is the game's";
        if (effects == null || !effects.TryGetValue(OverweightEffectId, out var effect) || effect == null)
            return "the overweight slowdown is not in the table, the slowdown is the game's";

        // "threshold" and "speed" are keys within the Overweight store only.
        float gameLimit = Overweight.Game("threshold", setting._Params2_k__BackingField);
        float gameSpeed = Overweight.Game("speed", effect._FloatValue0_k__BackingField);
        (float limit, float speed) = Core.Overweight.Values(settings.Overweight,
            settings.SlowFrom, settings.SlowBy, gameLimit, gameSpeed);
        // Both values are written every time, even when they are unchanged.
        setting._Params2_k__BackingField = limit;
        effect._FloatValue0_k__BackingField = speed;
        Overweight.Wrote("threshold", limit);
        Overweight.Wrote("speed", speed);
        if (GameKey._GlobalSetting_BagOverweight != 0f) GameKey._GlobalSetting_BagOverweight = limit;
        // "0.##" prints at most two decimals, so 0.456 shows as 0.46 and 0.8 as 0.8.
        return $"overweight from {limit:0.##} of the limit, speed change {speed:0.##} (game: {gameLimit:0.##}, {gameSpeed:0.##})";
    }

    /// <summary>The size the pair holds, or null when the resource lacks one.</summary>
    private static Size? Read(Il2CppSystem.Collections.Generic.List<int>? pair) =>
        pair == null || pair.Count < 2 ? null : new Size(pair[0], pair[1]);

    /// <summary>
    /// Expects at least two entries. It is only called on a list that Read has already accepted.
    /// </summary>
    private static void Put(Il2CppSystem.Collections.Generic.List<int> pair, Size size)
    {
        pair[0] = size.W;
        pair[1] = size.H;
    }
}
