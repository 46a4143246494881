namespace PackRat.Core;

/// <summary>A container cell position.</summary>
public readonly record struct Cell(int X, int Y);

/// <summary>One thing in a container: its id, its size, its top-left cell.</summary>
public readonly record struct Placed(long Id, Size Size, Cell At);

/// <summary>What makes room: each item gets a new cell, and anything that still will not fit.</summary>
public sealed record RepackPlan(IReadOnlyList<(long ItemId, Cell At)> Moves, IReadOnlyList<long> NoRoom)
{
    /// <summary>
    /// Empty means nothing to move and nothing left over, which is also the case when every item
    /// already fits.
    /// </summary>
    public bool IsEmpty => Moves.Count == 0 && NoRoom.Count == 0;

    public static readonly RepackPlan Nothing = new(Array.Empty<(long, Cell)>(), Array.Empty<long>());
}

/// <summary>
/// Plans how to repack a container's items onto its grid.
///
/// Items that already fit stay where they are. The rest are laid out biggest
/// first, each into the first free cell; items of the same area keep their
/// current order, so a plan is as stable as it can be. Anything that finds no
/// free cell is reported as having no room.
/// </summary>
public static class Repack
{
    public static RepackPlan Plan(Size grid, IReadOnlyList<Placed> items)
    {
        // An empty or degenerate grid, or no items, plans nothing rather than reporting every item
        // as having no room.
        if (grid.W <= 0 || grid.H <= 0 || items.Count == 0) return RepackPlan.Nothing;

        var taken = new bool[grid.W, grid.H];
        var unplaced = new List<Placed>();

        // First the ones that already fit are left exactly where they are.
        foreach (var p in items)
        {
            // List order decides overlaps: an earlier item keeps its cell, and a later one that
            // overlaps it is moved.
            if (Fits(taken, grid, p.At, p.Size)) Take(taken, p.At, p.Size);
            else unplaced.Add(p);
        }

        // Everything already fits, so the shared empty plan is returned rather than a new one.
        if (unplaced.Count == 0) return RepackPlan.Nothing;

        // Biggest area first, original order as the tie-break.
        var sorted = unplaced
            .Select((p, i) => (p, i))
            .OrderByDescending(t => t.p.Size.W * t.p.Size.H)
            .ThenBy(t => t.i)
            .ToList();

        var moves = new List<(long ItemId, Cell At)>();
        var noRoom = new List<long>();

        // Cells are claimed as we go, so each placement narrows the room left for the smaller
        // items after it.
        foreach (var (p, _) in sorted)
        {
            var at = FirstFree(taken, grid, p.Size);
            if (at is { } cell)
            {
                Take(taken, cell, p.Size);
                moves.Add((p.Id, cell));
            }
            else
            {
                // An item with zero or negative width or height always lands here, because Fits
                // rejects it at every cell.
                noRoom.Add(p.Id);
            }
        }

        return new RepackPlan(moves, noRoom);
    }

    /// <summary>First free spot, scanning rows top to bottom, left to right.</summary>
    static Cell? FirstFree(bool[,] taken, Size grid, Size size)
    {
        // The loop bounds already keep the item inside the grid. For example, a 2-wide item on a
        // 5-wide grid tries x from 0 to 3.
        for (var y = 0; y + size.H <= grid.H; y++)
        for (var x = 0; x + size.W <= grid.W; x++)
        {
            var at = new Cell(x, y);
            if (Fits(taken, grid, at, size)) return at;
        }
        return null;
    }

    static bool Fits(bool[,] taken, Size grid, Cell at, Size size)
    {
        // No room for it, whatever the cell.
        if (size.W <= 0 || size.H <= 0) return false;
        if (at.X < 0 || at.Y < 0) return false;
        // Fits is also called with an item's current cell, which may lie partly outside the grid,
        // so bounds are checked before the array is read.
        if (at.X + size.W > grid.W || at.Y + size.H > grid.H) return false;
        for (var x = at.X; x < at.X + size.W; x++)
        for (var y = at.Y; y < at.Y + size.H; y++)
            if (taken[x, y]) return false;
        return true;
    }

    static void Take(bool[,] taken, Cell at, Size size)
    {
        for (var x = at.X; x < at.X + size.W; x++)
        for (var y = at.Y; y < at.Y + size.H; y++)
            taken[x, y] = true;
    }
}
