namespace PackRat.Core;

using System.Collections.Generic;

// The game's own values, kept apart from the ones this mod wrote over them,
// so the mod's multipliers always apply to the game's base.
public sealed class GameValues<TKey, TValue>
{
    /// <summary>
    /// _written holds the last value written for each key, and _game holds the base that is
    /// recorded.
    /// </summary>
    private readonly Dictionary<TKey, TValue> _game = new(), _written = new();

    // Refreshes the record when the current value is not one this mod wrote,
    // so a value the game reloads or changes becomes the new base. The
    // patches hand in raw records, which is why this is generic over data it
    // stays oblivious to.
    public TValue Game(TKey key, TValue current)
    {
        // A current value equal to the one written is taken as the mod's own, so the stored base
        // is kept.
        if (!_written.TryGetValue(key, out var written) ||
            !EqualityComparer<TValue>.Default.Equals(written, current))
            _game[key] = current;
        // The first call for a key always records current, because nothing has been written yet.
        return _game[key];
    }

    /// <summary>
    /// Call this after every write; otherwise the next Game call takes the written value as the
    /// base and the multipliers compound.
    /// </summary>
    public void Wrote(TKey key, TValue value) => _written[key] = value;
}
