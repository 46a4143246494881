/*
 * Deposits the player's eligible items into nearby chests that already hold the same item.
 * SortOnce takes the chests an ownership pass approved, or in local-owner mode every nearby chest
 * this peer owns, and works out per item key how much may leave: the carried amount less the keep
 * amount, capped by the limits a confirmed preview hands in. Each unprotected stack first tops up
 * compatible partial stacks, then, when new slots are allowed, fills empty slots of chests that
 * already hold the type. Cap is the per-slot ceiling the preview plans with too, HasUsefulStock
 * tells Ownership whether a chest is worth asking for, and SharedChestModInstalled looks for an
 * add-on that shares chests, with which neither pass runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace PackRat
{
    internal sealed class Sorter
    {
        private readonly ModConfig _cfg;
        private readonly ManualLogSource _log;
        internal Sorter(ModConfig cfg, ManualLogSource log) { _cfg = cfg; _log = log; }
        /// <summary>
        /// True when a loaded plug-in's GUID or name, spaces removed and in any case, contains
        /// "sharedchest".
        /// </summary>
        internal static bool SharedChestModInstalled()
        {
            return Chainloader.PluginInfos.Values.Any(p => p != null && p.Metadata != null &&
                (Squash(p.Metadata.GUID).Contains("sharedchest") || Squash(p.Metadata.Name).Contains("sharedchest")));
        }
        private static string Squash(string s) { return (s ?? "").Replace(" ", "").ToLowerInvariant(); }
        /// <summary>
        /// How many items one chest slot may hold: StackCapOverride when set, otherwise the smaller
        /// of the two items' own stack sizes.
        /// </summary>
        internal int Cap(ItemDrop.ItemData item, ItemDrop.ItemData stack)
        {
            return _cfg.StackCapOverride.Value > 0 ? _cfg.StackCapOverride.Value : Math.Min(item.m_shared.m_maxStackSize, stack.m_shared.m_maxStackSize);
        }
        internal bool HasUsefulStock(Player player, Container c, Dictionary<string, int> limits)
        {
            Inventory inv = player == null ? null : player.GetInventory(), ci = c == null ? null : c.GetInventory();
            if (inv == null || ci == null) return false;
            var items = Candidates(inv, GameApi.ActiveFoodKeys(player));
            var left = Allowance(items, limits);
            bool room = _cfg.AllowNewSlots.Value && ci.GetWidth() * ci.GetHeight() > ci.GetAllItems().Count;
            // Useful means some movable stack could top up a partial stack there, or open a slot
            // beside the same type.
            return items.Any(i => left[GameApi.Key(i)] > 0 && !GameApi.IsProtectedSlot(_cfg, i, inv.GetWidth()) &&
                ci.GetAllItems().Any(s => (GameApi.MergeCompatible(i, s) && s.m_stack < Cap(i, s)) || (room && GameApi.SameType(i, s))));
        }
        internal void SortOnce(Player player, HashSet<Container> approved, Dictionary<string, int> limits)
        {
            Inventory inv = player.GetInventory(); if (inv == null) return;
            HashSet<string> active = GameApi.ActiveFoodKeys(player);
            var items = Candidates(inv, active);
            var left = Allowance(items, limits);
            if (_cfg.VerboseLog.Value)
                foreach (var i in inv.GetAllItems())
                {
                    string reason = GameApi.ItemSkipReason(_cfg, i, active); int budget;
                    _log.LogInfo("PackRat item: " + GameApi.Display(i) + " x" + i.m_stack + ", " + (i.m_shared != null ? i.m_shared.m_itemType.ToString() : "?") + ", " + (reason ?? "eligible") + (left.TryGetValue(GameApi.Key(i), out budget) ? ", budget " + budget : ""));
                }
            // An ownership pass hands the chests it approved; they are checked once more, ownership
            // included, as every nearby chest is in local-owner mode.
            var chests = GameApi.Nearby(player, _cfg.Radius.Value).Where(c => (approved == null || approved.Contains(c)) &&
                GameApi.CheckChest(_cfg, c, player, _cfg.Radius.Value, true) == null && c.GetInventory() != null).ToList();
            int moved = 0; var used = new HashSet<Container>();
            foreach (var item in items)
            {
                if (GameApi.IsProtectedSlot(_cfg, item, inv.GetWidth())) continue;
                string key = GameApi.Key(item); int want = Math.Min(item.m_stack, left[key]), done = 0;
                foreach (var c in chests)
                {
                    var ci = c.GetInventory();
                    foreach (var stack in ci.GetAllItems().ToList())
                    {
                        if (done >= want) break;
                        if (!GameApi.MergeCompatible(item, stack)) continue;
                        int n = GameApi.Move(inv, ci, item, Math.Min(want - done, Cap(item, stack) - stack.m_stack), stack.m_gridPos.x, stack.m_gridPos.y);
                        if (n > 0) { done += n; used.Add(c); }
                    }
                }
                // New slots open only in chests that already hold the same type, each up to one full stack.
                if (_cfg.AllowNewSlots.Value)
                    foreach (var c in chests)
                    {
                        var ci = c.GetInventory(); int x, y;
                        if (!ci.GetAllItems().Any(s => GameApi.SameType(item, s))) continue;
                        while (done < want && EmptySlot(ci, 0, out x, out y))
                        {
                            int n = GameApi.Move(inv, ci, item, Math.Min(want - done, Cap(item, item)), x, y);
                            if (n <= 0) break;
                            done += n; used.Add(c);
                        }
                    }
                left[key] -= done; moved += done;
            }
            if (_cfg.CompactInventory.Value) Compact(inv, active);
            _log.LogInfo("PackRat sorted " + moved + " item(s) into " + used.Count + " of " + chests.Count + " chest(s)" + (approved == null ? " (local-owner mode)." : " (approved by ownership pass)."));
            player.Message(MessageHud.MessageType.Center, moved > 0 ? "PackRat: stored " + moved + " item(s)" : "PackRat: nothing to store");
        }
        /// <summary>
        /// Eligible items in slot order, row by row, so earlier slots claim chest space first.
        /// </summary>
        private List<ItemDrop.ItemData> Candidates(Inventory inv, HashSet<string> active)
        {
            return inv.GetAllItems().Where(i => GameApi.Matches(_cfg, i, active)).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        }
        /// <summary>
        /// How much of each key may leave: all its eligible stacks, protected slots included, less
        /// the keep amount; with limits, no more than the key's limit and nothing for a key absent
        /// from them.
        /// </summary>
        private Dictionary<string, int> Allowance(List<ItemDrop.ItemData> items, Dictionary<string, int> limits)
        {
            var left = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var g in items.GroupBy(GameApi.Key))
            {
                int n = Math.Max(0, g.Sum(i => i.m_stack) - GameApi.EffectiveKeep(_cfg, g.First())), limit;
                if (limits != null) n = limits.TryGetValue(g.Key, out limit) ? Math.Min(n, Math.Max(0, limit)) : 0;
                left[g.Key] = n;
            }
            return left;
        }
        /// <summary>
        /// The first empty slot, row by row, from slot number <paramref name="from"/> on.
        /// </summary>
        private static bool EmptySlot(Inventory inv, int from, out int x, out int y)
        {
            var taken = new HashSet<int>(inv.GetAllItems().Select(i => i.m_gridPos.y * inv.GetWidth() + i.m_gridPos.x));
            for (int slot = Math.Max(0, from); slot < inv.GetWidth() * inv.GetHeight(); slot++)
                if (!taken.Contains(slot)) { x = slot % inv.GetWidth(); y = slot / inv.GetWidth(); return true; }
            x = y = -1; return false;
        }
        /// <summary>
        /// Moves each eligible stack outside the protected slots into the first earlier empty slot
        /// that is not protected either; gear and other items keep their slots.
        /// </summary>
        private void Compact(Inventory inv, HashSet<string> active)
        {
            int width = inv.GetWidth(), first = _cfg.DepositProtectedItems.Value ? 0 : _cfg.ProtectSlots.Value, x, y;
            foreach (var item in Candidates(inv, active))
            {
                if (GameApi.IsProtectedSlot(_cfg, item, width) || !EmptySlot(inv, first, out x, out y)) continue;
                // The move stays in the same inventory, so only the slot changes.
                if (y * width + x < item.m_gridPos.y * width + item.m_gridPos.x) inv.MoveItemToThis(inv, item, item.m_stack, x, y);
            }
        }
    }
}
