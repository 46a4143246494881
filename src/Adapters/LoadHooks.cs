using System;
using ExiledToolkit.Game;
using GameCore.HotUpdate.Battle.Logic;
using PackRat.Core;

namespace PackRat.Adapters {
    /// <summary>The game's own hooks, one per seam.</summary>
    /// <remarks>
    /// Each <c>Before</c> method writes the saved options to the game's table objects before the game reads them.
    /// The packing overflow is held back during the item load and placed afterwards.
    /// </remarks>
    internal static class LoadHooks {
        /// <summary>
        /// The game's own values are used until Apply sets the source.
        /// </summary>
        static Func<TableSettings> _settings = () => TableSettings.GameDefaults;

        static Action<string> _log = _ => { };

        public static void Apply(PatchKit hooks, Func<TableSettings> settings, Action<string> log) {
            _settings = settings;
            _log = log;
            hooks.Patch(typeof(LoadHooks), typeof(BattleLogicWorld), nameof(BattleLogicWorld.Initialize),
                null, nameof(BeforeWorldStart), null, null,
                what: "hooked the world start", cost: "sizes and weights keep the game's values until the items load");
            // The prefix starts holding overflow back, the postfix ends it, and the finalizer ends
            // it if the load throws.
            hooks.Patch(typeof(LoadHooks), typeof(ItemManager), nameof(ItemManager.LoadItemsFromSave),
                null, nameof(BeforeItemsLoad), nameof(AfterItemsLoad), nameof(ItemsLoadEnded),
                what: "hooked the item load", cost: "items that no longer fit go on the floor the game's way");
            hooks.Patch(typeof(LoadHooks), typeof(DropItemManager), nameof(DropItemManager.TryDropOverflowItemData),
                null, nameof(BeforeOverflowDrop), null, null,
                what: "hooked the overflow drop", cost: "items that no longer fit go on the floor the game's way");
        }

        // ReSharper disable once UnusedMember.Local
        /// <summary>Before the world reads the tables, write the options to them.</summary>
        static void BeforeWorldStart() => WriteTables("world start");

        // ReSharper disable once UnusedMember.Local
        /// <summary>Before the items load: write the options and start holding overflow back.</summary>
        static void BeforeItemsLoad() {
            WriteTables("item load");
            Overflow.StartLoad();
        }

        // ReSharper disable once UnusedMember.Local
        /// <summary>After the items load finished.</summary>
        static void AfterItemsLoad() => Overflow.EndLoad();

        // ReSharper disable once UnusedMember.Local
        static Exception ItemsLoadEnded(Exception __exception) {
            // A postfix does not run when the method throws, so the hold ends here instead. The
            // exception is returned unchanged, so the game still sees it.
            if (__exception != null) Overflow.EndLoad();
            return __exception;
        }

        // ReSharper disable once UnusedMember.Local
        /// <summary>
        /// Holds an item back while the items load, unless it was meant for a shopping bag.
        /// </summary>
        /// <param name="__result">False when the item was not given to the floor drop.</param>
        /// <returns>True to run the game's drop, false to skip it and keep the item held.</returns>
        static bool BeforeOverflowDrop(ItemData itemData, long intendedOwnerId, ref bool __result) {
            try {
                // False means the item is not held, and the game drops it as usual.
                if (!Overflow.Hold(itemData, intendedOwnerId)) return true;
                // Tells the caller the item went to no floor drop; it stays in the held list.
                __result = false;
                return false;
            }
            // The drop is being replaced, so a failure must still drop the item.
            catch (Exception e) {
                _log($"could not hold an item back for the shopping bags, the game drops it: {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// Failures are only logged, so the game's own start or load still runs.
        /// </summary>
        static void WriteTables(string when) {
            try {
                string what = GameTables.Write(_settings());
                _log(what == null ? $"{when}: the game's tables are not loaded yet" : $"{when}: {what}");
            } catch (Exception e) {
                _log($"{when}: could not write the game's tables: {e.Message}");
            }
        }
    }
}
