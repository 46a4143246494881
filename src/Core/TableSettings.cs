/*
 * Holds every input a table write takes as one immutable record, plus one shared preset instance.
 */
namespace PackRat.Core;

public sealed record TableSettings(double CarryWeight, double ItemWeight,
    OverweightMode Overweight, int SlowFrom, int SlowBy,
    Inventories Grids, Items Items)
{
    /// <summary>
    /// Records compare by value, so any settings with the same fields equal this preset.
    /// </summary>
    public static readonly TableSettings GameDefaults = new(
        CarryWeight: 1, ItemWeight: 1,
        Overweight: OverweightMode.Default, SlowFrom: 80, SlowBy: 40,
        Grids: Inventories.Default, Items: Items.Default);
}
