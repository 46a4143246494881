namespace PackRat.Core;

// A category or subcategory rule: either limb optional, empty when both absent.
// IsEmpty rather than Valid because "valid" does not say "present".
public sealed record GroupRule(Size? Size, double? X)
{
    /// <summary>
    /// Parsing never stores an empty rule, so a lookup never returns one.
    /// </summary>
    public bool IsEmpty => Size is null && X is null;
}
