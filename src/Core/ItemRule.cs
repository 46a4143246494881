namespace PackRat.Core;

// A per-ID rule; Size and G optional as for GroupRule.
public sealed record ItemRule(Size? Size, int? G)
{
    /// <summary>
    /// A G of zero counts as present, so that rule is kept.
    /// </summary>
    public bool IsEmpty => Size is null && G is null;
}
