/*
 * Pushes changed options into a running battle. Tick waits out a short delay after a request, then
 * Run snapshots every cached item's weight and writes the tables. It then resizes items still at
 * their old table size, refreshes bag weight limits, and corrects owner bag weights by each item's
 * difference. If a grid or item size changed, it repacks the bags. Each touched bag is synced once
 * at the end. Items left without a cell go to Overflow.Place and are reported through Moved; the
 * static collections are scratch space reused and cleared across runs.
 */
using System;
using System.Collections.Generic;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using PackRat.Core;

namespace PackRat.Adapters {
    /// <summary>Writes the saved options into the game's loaded tables while a battle is running.</summary>
    /// <remarks>
    /// A changed size goes in with <c>ItemManager.SyncSingleBag</c>, which is what that bag's drawer reads; the
    /// weight limits are read from the same config tables by the agent's bag components, so they are written by
    /// hand. A request is run a short while after it comes in.
    /// </remarks>
    internal static class LiveApply {
        /// <summary>
        /// Delay measured from the first Tick after a request; a request seen at now 10.0 runs at
        /// the first Tick with now at or past 10.3.
        /// </summary>
        const float WaitSeconds = 0.3f;

        const int DoorBoxBagId = 1023;

        /// <summary>
        /// Each item's weight under the old tables, keyed by instance id; Reweigh subtracts it from
        /// the new weight.
        /// </summary>
        readonly static Dictionary<long, int> WeightBefore = new Dictionary<long, int>();

        /// <summary>
        /// Owners whose bags changed in this run; the set keeps each owner once, so a bag hit by
        /// several steps is synced a single time.
        /// </summary>
        readonly static HashSet<long> Touched = new HashSet<long>();

        readonly static List<long> Owners = new List<long>();

        readonly static List<Placed> Layout = new List<Placed>();

        readonly static Dictionary<long, ItemData> ById = new Dictionary<long, ItemData>();

        /// <summary>
        /// Items the repack could not place, handed to Overflow.Place and then cleared.
        /// </summary>
        readonly static List<ItemData> NoRoom = new List<ItemData>();

        /// <summary>
        /// Volatile, so a write made by Request is seen by the read in Tick.
        /// </summary>
        static volatile bool _isWanted;

        /// <summary>
        /// A value below zero means no run is scheduled yet.
        /// </summary>
        static float _dueAt = -1;

        public static event Action<Overflow.Placed> Moved;

        /// <summary>
        /// Defaults to returning null, which makes Run return at once until a real source is
        /// assigned.
        /// </summary>
        internal static Func<Settings> Settings = () => null;

        internal static Action<string> Log = _ => { };

        /// <summary>
        /// Requests made before the run only set the flag again, so they merge into one run.
        /// </summary>
        public static void Request() => _isWanted = true;

        public static void Tick(float now) {
            if (!_isWanted) return;
            // The deadline is fixed on the first Tick, and later requests do not push it back.
            if (_dueAt < 0) _dueAt = now + WaitSeconds;
            if (now < _dueAt) return;
            _isWanted = false;
            _dueAt = -1;
            Run();
        }

        static void Run() {
            var settings = Settings();
            if (settings == null || settings.IsUninstallPrep) return;
            var world = GameSingleton.Existing<BattleLogicWorld>();
            var player = world?._AgentManager?.GetLeadingRole();
            var items = world?._ItemManager;
            // While an item load or its pending overflow placement is under way, Run returns
            // without applying; the request flag is already cleared by then.
            if (world == null || player == null || items == null || !Overflow.IsIdle) return;
            var cache = items._Cache_k__BackingField;
            if (cache == null) return;
            // The snapshot must come before GameTables.Write, because afterwards
            // GetItemActualWeight reports weights under the new tables.
            WeightBefore.Clear();
            foreach (var item in cache.Values) {
                if (item != null) WeightBefore[item.InstanceId] = items.GetItemActualWeight(item);
            }

            string what = GameTables.Write(settings.Current());
            // A null result means nothing was written, so no item or bag is touched.
            if (what == null) return;
            Touched.Clear();
            int sizes = ResizeItems(cache);
            int limits = RefreshLimits(world._AgentManager);
            int weights = Reweigh(items, cache);
            // Repacking is needed only when a bag grid or an item footprint changed.
            int moved = (GameTables.ChangedGrids > 0 || sizes > 0) ? Repack(items) : 0;
            foreach (long id in Touched)
                if (id > 0) items.SyncSingleBag(id);
            Log($"applied in game: {what}; {sizes} items resized, {limits} weight limits refreshed, " +
                $"{weights} item weights updated, {moved} items moved, {NoRoom.Count} had no room");

            // With every item placed, no shopping bag or floor drop is attempted.
            if (NoRoom.Count == 0) return;
            var placed = Overflow.Place(world, player, NoRoom);
            NoRoom.Clear();
            Moved?.Invoke(placed);
        }

        static int ResizeItems(Il2CppSystem.Collections.Generic.Dictionary<long, ItemData> cache) {
            var resized = GameTables.ResizedItems;
            if (resized.Count == 0) return 0;
            int n = 0;
            foreach (var item in cache.Values) {
                if (item == null || !resized.TryGetValue(item._ItemConfigId_k__BackingField, out var sizes)) continue;
                var size = item._ItemSize_k__BackingField;
                // Only items still at the old table size change. With an old size of 2x3 and a new
                // one of 2x2, an item at 2x3 becomes 2x2, while an item of any other size is left
                // as it is.
                if (size.x != sizes.Old.W || size.y != sizes.Old.H) continue;
                item._ItemSize_k__BackingField = new UnityEngine.Vector2Int(sizes.New.W, sizes.New.H);
                Touched.Add(item._OwnerId_k__BackingField);
                n++;
            }
            return n;
        }

        static int RefreshLimits(AgentManager agents) {
            var bags = GameSingleton.Existing<ConfigManager>()?._Config_Bag_Dict;
            var all = agents?._agentList_k__BackingField;
            if (bags == null || all == null) return 0;
            int n = 0;
            foreach (var agent in all) {
                if (agent == null) continue;
                var bag = AgentTools.GetAgentComponent<BagComponent>(agent);
                // Only limits that differ from the config are written and counted.
                if (bag != null && bags.TryGetValue(bag._BagConfigId_k__BackingField, out var config) && config != null
                    && bag._Burden_k__BackingField != config._Burden_k__BackingField) {
                    bag._Burden_k__BackingField = config._Burden_k__BackingField;
                    n++;
                }

                var bagState = AgentTools.GetAgentComponent<BagStateComponent>(agent);
                // Every agent's bag state takes its burden and slot count from bag config
                // DoorBoxBagId. A size list of [4, 5] gives 20 slots, and these writes are not
                // counted.
                if (bagState != null && bags.TryGetValue(DoorBoxBagId, out var box) && box != null) {
                    bagState._BagBurden_k__BackingField = box._Burden_k__BackingField;
                    var size = box._Size_k__BackingField;
                    if (size != null && size.Count >= 2) bagState._MaxSlotCount_k__BackingField = size[0] * size[1];
                }
            }
            return n;
        }

        static int Reweigh(ItemManager items, Il2CppSystem.Collections.Generic.Dictionary<long, ItemData> cache) {
            int n = 0;
            foreach (var item in cache.Values) {
                if (item == null || !WeightBefore.TryGetValue(item.InstanceId, out int before)) continue;
                // With a weight of 10 before and 14 now, 4 is added to the owner's bag weight.
                int change = items.GetItemActualWeight(item) - before;
                if (change == 0) continue;
                long owner = item._OwnerId_k__BackingField;
                items.UpdateOwnerBagWeight(owner, change, item._ItemConfigId_k__BackingField, item._ItemCount_k__BackingField);
                Touched.Add(owner);
                n++;
            }
            WeightBefore.Clear();
            return n;
        }

        /// <summary>Plans a new layout for every bag and puts the items where the plan says; what has no room is kept for the overflow.</summary>
        static int Repack(ItemManager items) {
            var owners = items._OwnerCache_k__BackingField;
            if (owners == null) return 0;
            Owners.Clear();
            // The keys are copied first, so the loop walks a fixed list while items are moved.
            foreach (long id in owners.Keys) Owners.Add(id);
            int moved = 0;
            foreach (long owner in Owners) {
                // Owners of zero or below and material racks keep their layout.
                if (owner <= 0 || ItemManager.IsMaterialRackOwner(owner)) continue;
                var area = items.GetOwnerBagSize(owner);
                if (area.x <= 0 || area.y <= 0) continue;
                var list = items.GetItemDataList(owner);
                if (list == null || list.Count == 0) continue;
                Layout.Clear();
                ById.Clear();
                foreach (var item in list) {
                    if (item == null) continue;
                    var size = item._ItemSize_k__BackingField;
                    var at = item._BagPos_k__BackingField;
                    Layout.Add(new Placed(item.InstanceId, new Size(size.x, size.y), new Cell(at.x, at.y)));
                    ById[item.InstanceId] = item;
                }
                var plan = Core.Repack.Plan(new Size(area.x, area.y), Layout);
                // An empty plan means the current layout already stands, so the bag is not marked
                // touched.
                if (plan.IsEmpty) continue;
                Touched.Add(owner);
                foreach (var (id, cell) in plan.Moves) {
                    if (!ById.TryGetValue(id, out var item)) continue;
                    // When the game refuses a planned cell, the item joins NoRoom instead.
                    if (items.SetBagPosSafe(item, new UnityEngine.Vector2Int(cell.X, cell.Y), false))
                        moved++;
                    else
                        NoRoom.Add(item);
                }
                foreach (long id in plan.NoRoom)
                    if (ById.TryGetValue(id, out var item)) NoRoom.Add(item);
            }
            // Cleared after the last owner so the scratch collections keep no item references
            // between runs.
            Layout.Clear();
            ById.Clear();
            return moved;
        }
    }
}
