using System;
using System.Collections.Generic;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace PackRat.Adapters {
    /// <summary>Puts the items the game would drop at your feet into a shopping bag, or onto the floor the game's way.</summary>
    /// <remarks>
    /// During the item load an item that does not fit its bag is held back instead of dropped, because a shopping
    /// bag can only be created on the player once the world is running. A short while after the load each held
    /// item goes into a shopping bag, one being put down at the player's position where it is missing, or else
    /// through the game's own floor drop.
    /// </remarks>
    internal static class Overflow {
        /// <summary>
        /// Items that are no longer known to the game are counted in none of these.
        /// </summary>
        public readonly record struct Placed(int ToShoppingBags, int ToFloor, int LeftInPlace) {
            public int Total => ToShoppingBags + ToFloor + LeftInPlace;
        }

        const int DoorBoxFurnitureId = 1024;

        const int DoorBoxCount = 2;

        /// <summary>
        /// Held items wait this long after a world and player exist.
        /// </summary>
        const float SettleSeconds = 2;

        static readonly List<ItemData> Held = new List<ItemData>();

        static bool _isLoading;

        static bool _hasLoaded;

        static float _readyAt = -1;

        public static event Action<Placed> Done;

        /// <summary>
        /// True when no item load is running and none has finished with overflow still waiting to be placed.
        /// </summary>
        public static bool IsIdle => !_isLoading && !_hasLoaded;

        public static void StartLoad() {
            Held.Clear();
            _isLoading = true;
            _hasLoaded = false;
            _readyAt = -1;
        }

        public static void EndLoad() {
            _isLoading = false;
            _hasLoaded = true;
        }

        /// <summary>Keeps an item back and returns true when the item is the kind of overflow held during a load.</summary>
        /// <param name="ownerId">The bag the item was picked for, which may not exist here yet.</param>
        public static bool Hold(ItemData item, long ownerId) {
            // Items bound for a shopping bag, and anything outside a load, go through the game's
            // drop.
            if (!_isLoading || item == null || VehicleConfig.IsBoxOwner(ownerId)) return false;
            Held.Add(item);
            return true;
        }

        public static void Tick(float now) {
            if (!_hasLoaded) return;
            var world = GameSingleton.Existing<BattleLogicWorld>();
            var player = world?._AgentManager?.GetLeadingRole();
            if (world == null || player == null) {
                // Without a world or player the wait restarts, counting from when both exist
                // again.
                _readyAt = -1;
                return;
            }

            if (_readyAt < 0) _readyAt = now + SettleSeconds;
            if (now < _readyAt) return;
            // Cleared before placing, so the floor drop's hook sees no pending load.
            _hasLoaded = false;
            var result = Place(world, player, Held);
            Held.Clear();
            Done?.Invoke(result);
        }

        public static Placed Place(BattleLogicWorld world, LeadingRole player, List<ItemData> overflow) {
            var items = world._ItemManager;
            var agents = world._AgentManager;
            int toBags = 0;
            int onFloor = 0;
            int inPlace = 0;
            // Without the managers every item stays where it is.
            if (items == null || agents == null) return new Placed(0, 0, overflow.Count);
            foreach (var item in overflow) {
                long id = item.InstanceId;
                if (items.GetItemData(id) == null) continue;
                if (IntoShoppingBag(items, agents, player, item, id)) toBags++;
                else if (OntoFloor(world, items, item, id)) onFloor++;
                else inPlace++;
            }
            // Called once, and only when at least one item went into a shopping bag.
            if (toBags > 0) player.PushDoorBoxToRedux();
            return new Placed(toBags, onFloor, inPlace);
        }

        /// <summary>Moves the item into a shopping bag, creating one where it is missing.</summary>
        static bool IntoShoppingBag(ItemManager items, AgentManager agents, LeadingRole player,
            ItemData item, long id) {
            // Bag 0 is tried before bag 1. A missing bag is created first; if that fails, the next
            // bag is tried.
            for (int box = 0; box < DoorBoxCount; box++) {
                if (agents.FindDoorBoxFurniture(box) == null && !CreateShoppingBag(player, box)) continue;
                if (items.TryQuickMoveItem(id, item.OwnerId, VehicleConfig.GetBoxOwnerId(box), true, false)) return true;
            }
            return false;
        }

        static bool CreateShoppingBag(LeadingRole player, int box) {
            var build = AgentTools.GetAgentComponent<BuildComponent>(player);
            var place = AgentTools.GetAgentComponent<TransformComponent>(player)?.Position
                ?? UnityEngine.Vector3.zero;
            // A zero id means no bag was created. It is placed at the player's position, or at the
            // origin when there is no transform.
            return build != null && build.CreateBagFurniture(DoorBoxFurnitureId, place, true, box) != 0L;
        }

        /// <summary>The game's own floor drop.</summary>
        static bool OntoFloor(BattleLogicWorld world, ItemManager items, ItemData item, long id) {
            var dropper = world._DropItemManager;
            if (dropper == null) return false;
            long owner = item.OwnerId;
            // The item leaves its owner's list for the drop. On success it is re-added under the
            // owner the drop left on it; on failure, under its old owner.
            items.RemoveItemFromOwnerCache(owner, id, true);
            if (dropper.TryDropOverflowItemData(item, owner)) {
                items.AddItemToOwnerCache(item.OwnerId, item, true);
                return true;
            }
            items.AddItemToOwnerCache(owner, item, true);
            return false;
        }
    }
}
