/*
 * Checks Repack.Plan, which keeps items already inside the grid without overlap and plans moves,
 * or no room, for the rest.
 */
using PackRat.Core;

namespace PackRat.Tests;

public class RepackTests
{
    [Fact]
    public void ItemsThatFitStayAndTheRestGoBiggestFirstIntoTheFirstFreeCell()
    {
        var plan = Repack.Plan(new Size(3, 2), new[]
        {
            new Placed(1, new Size(1, 1), new Cell(0, 0)),
            new Placed(2, new Size(1, 1), new Cell(0, 0)),  // overlaps item 1, so it moves
            new Placed(3, new Size(2, 1), new Cell(5, 5)),  // outside the grid
            new Placed(4, new Size(3, 3), new Cell(0, 0)),  // bigger than the grid
        });

        // Item 3, two cells, moves before item 2, one cell, and each takes the first free cell in
        // the plan's scan order. Item 4, larger than the grid, is listed under NoRoom instead of
        // being moved.
        Assert.Equal(new[] { (3L, new Cell(1, 0)), (2L, new Cell(0, 1)) }, plan.Moves);
        Assert.Equal(new[] { 4L }, plan.NoRoom);
    }

    [Fact]
    public void NothingIsPlannedWhenAllFitOrTheGridIsEmpty()
    {
        var items = new[] { new Placed(1, new Size(2, 2), new Cell(0, 0)) };
        // Nothing is one shared instance, returned both when every item fits and when the grid has
        // a zero side, even though the item is then not placed.
        Assert.Same(RepackPlan.Nothing, Repack.Plan(new Size(2, 2), items));
        Assert.Same(RepackPlan.Nothing, Repack.Plan(new Size(0, 4), items));
        Assert.True(Repack.Plan(new Size(2, 2), items).IsEmpty);
    }
}
