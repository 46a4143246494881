namespace PackRat.Core;

// How the overweight penalty is set: the game's own params, the player's
// slow-from and slow-by, or a hard limit at full capacity.
public enum OverweightMode { Default, Custom, HardLimit }
