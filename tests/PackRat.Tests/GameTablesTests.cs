using GameCore.HotUpdate;
using PackRat.Adapters;
using PackRat.Core;

namespace PackRat.Tests;

/// <summary>Tests that share the stand-in game's singletons run one at a time.</summary>
[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection;

[Collection("Game")]
public class GameTablesTests
{
    /// <summary>
    /// Bag row 7 holds burden 1000 and grid 4 by 5; item row 3 holds weight 500 and size 4 by 2.
    /// </summary>
    static (Config_Bag Bag, Config_Item Item) Tables(ConfigManager config)
    {
        var bag = new Config_Bag { _ID_k__BackingField = 7, _Burden_k__BackingField = 1000, _Size_k__BackingField = new([4, 5]) };
        var item = new Config_Item { _ID_k__BackingField = 3, _weight_k__BackingField = 500, _Size_k__BackingField = new([4, 2]) };
        config._Config_Bag_Dict![7] = bag;
        config._Config_Item_Dict![3] = item;
        return (bag, item);
    }

    [Fact]
    public void EveryWriteIsMeasuredFromTheGamesOwnNumbers()
    {
        var config = new ConfigManager();
        var (bag, item) = Tables(config);
        config.BagSize(7);   // the game has read the bag sizes
        var rows = new Dictionary<int, GridRow> { [7] = new(6, null, null) };
        // Carry weight 2 turns 1000 into 2000, item weight 1.5 turns 500 into 750, row 7's width 6
        // replaces the 4, and the item rules halve 4 by 2 to 2 by 1.
        var bigger = TableSettings.GameDefaults with
        {
            CarryWeight = 2, ItemWeight = 1.5,
            Grids = new Inventories(1, new Dictionary<Category, CategoryRule>(), rows),
            Items = new Items(false, true, new Dictionary<int, GroupRule>(), new Dictionary<int, GroupRule>(), new Dictionary<int, ItemRule>()),
        };

        Assert.NotNull(GameTables.Write(bigger));
        Assert.Null(config._bagSizeSet);   // the changed grid is read again
        Assert.Equal(new Size(4, 2), GameTables.ResizedItems[3].Old);
        // Writing again still starts from 1000 and 500, not from 2000 and 750, so the results do
        // not compound.
        GameTables.Write(bigger);
        Assert.Equal((2000, 750), (bag._Burden_k__BackingField, item._weight_k__BackingField));
        Assert.Equal([6, 5, 2, 1], [.. bag._Size_k__BackingField!, .. item._Size_k__BackingField!]);
        Assert.Empty(GameTables.ResizedItems);   // already at the new size
        Assert.Equal([4, 5, 1000], GameTables.GameBags()[7]);

        GameTables.Write(TableSettings.GameDefaults);
        Assert.Equal((1000, 500), (bag._Burden_k__BackingField, item._weight_k__BackingField));
        Assert.Equal([4, 5, 4, 2], [.. bag._Size_k__BackingField!, .. item._Size_k__BackingField!]);
    }

    [Fact]
    public void TablesNotReadInYetAreLeftAlone()
    {
        new ConfigManager();
        Assert.Null(GameTables.Write(TableSettings.GameDefaults));
    }

    [Fact]
    public void OverweightIsWrittenOnlyWhereTheTablesHoldIt()
    {
        var config = new ConfigManager();
        Tables(config);
        Assert.Contains("threshold is not in the table", GameTables.Write(TableSettings.GameDefaults));

        var threshold = new Config_GlobalSetting { _Params2_k__BackingField = 0.7f };
        var slowdown = new Config_Effect { _FloatValue0_k__BackingField = -0.3f };
        config._Config_GlobalSetting_Dict![GameKey.Key_GlobalSetting_BagOverweight!] = threshold;
        config._Config_Effect_Dict![GameTables.OverweightEffectId] = slowdown;
        // HardLimit writes a threshold of 1 and a slowdown of 0 into the two rows.
        GameTables.Write(TableSettings.GameDefaults with { Overweight = OverweightMode.HardLimit });
        Assert.Equal((1f, 0f), (threshold._Params2_k__BackingField, slowdown._FloatValue0_k__BackingField));
        GameTables.Write(TableSettings.GameDefaults);
        Assert.Equal((0.7f, -0.3f), (threshold._Params2_k__BackingField, slowdown._FloatValue0_k__BackingField));
    }
}
