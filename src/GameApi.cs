/*
 * Wraps every game call the add-on makes, using reflection-resolved methods and fields for input,
 * chest access and the network view, along with the rules that pick chests and items. Nearby lists
 * containers within a radius, nearest first. IsChest and CheckChest narrow them to usable chests,
 * and ItemSkipReason and EffectiveKeep decide which pack items may leave and how many stay. Move
 * transfers a stack and verifies the count. Reflection lookups run once in static initialisers; a
 * missing member either throws at use, falls back to a Unity or component call, or makes a check
 * fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PackRat
{
    // All direct game calls live here. Patch this layer for other game versions.
    internal static class GameApi
    {
        /// <summary>
        /// Both flag sets include non-public members, so private game methods and fields can be
        /// found.
        /// </summary>
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Each lookup names exact parameter types so the intended overload is chosen; a lookup
        /// yields null when the running game lacks that signature, and the methods below test for
        /// that.
        /// </summary>
        private static readonly MethodInfo TakeInput = typeof(Player).GetMethod("TakeInput", Instance, null, Type.EmptyTypes, null);
        private static readonly MethodInfo Access = typeof(Container).GetMethod("CheckAccess", Instance, null, new[] { typeof(long) }, null);
        /// <summary>
        /// Two GetKeyDown overloads are resolved; KeyDown prefers the two-argument form and falls
        /// back to the one-argument form.
        /// </summary>
        private static readonly MethodInfo Key1 = typeof(ZInput).GetMethod("GetKeyDown", Static, null, new[] { typeof(KeyCode) }, null);
        private static readonly MethodInfo Key2 = typeof(ZInput).GetMethod("GetKeyDown", Static, null, new[] { typeof(KeyCode), typeof(bool) }, null);
        private static readonly FieldInfo ViewField = typeof(Container).GetField("m_nview", Instance);
        /// <summary>
        /// Compared ordinally against the suffix-stripped names from ChestPrefab, so casing must
        /// match exactly; configuration can add further names through IsAdditionalChest.
        /// </summary>
        private static readonly HashSet<string> ChestNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "piece_chest_wood", "piece_chest", "piece_chest_blackmetal", "piece_chest_private",
            "piece_chest_grausten", "piece_chest_barrel", "piece_chest_warderobe"
        };
        // Edible produce is handled by sortEdibleProduce separately from protected food.
        private static readonly HashSet<string> EdibleProduce = new HashSet<string>(StringComparer.Ordinal)
        {
            "$item_raspberries", "$item_blueberries", "$item_cloudberries", "$item_lingonberries",
            "$item_vineberry", "$item_carrot", "$item_onion", "$item_turnip", "$item_kale", "$item_poteitr",
            "$item_oat", "$item_mushroomcommon", "$item_mushroomyellow", "$item_mushroomblue",
            "$item_jotunpuffs", "$item_magecap", "$item_fiddleheadfern", "$item_smokepuff"
        };
        // Item name keys of the foods currently active on the player.
        public static HashSet<string> ActiveFoodKeys(Player player)
        {
            // Ordinal set so ItemSkipReason matches name keys exactly.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var food in player.GetFoods())
            {
                if (food != null && food.m_item != null)
                {
                    var key = Key(food.m_item);
                    // Foods whose item has no name key are left out, so an empty string never
                    // enters the set.
                    if (key.Length > 0) keys.Add(key);
                }
            }
            return keys;
        }
        public static bool CanTakeInput(Player p)
        {
            if (TakeInput == null) throw new MissingMethodException("Player.TakeInput()");
            // Input counts as available only when the player accepts input and the inventory
            // screen is closed.
            return (bool)TakeInput.Invoke(p, null) && !InventoryGui.IsVisible();
        }
        public static bool KeyDown(KeyCode key)
        {
            // The second argument is passed as false; when neither overload resolved, Unity's raw
            // key state is read instead.
            if (Key2 != null) return (bool)Key2.Invoke(null, new object[] { key, false });
            if (Key1 != null) return (bool)Key1.Invoke(null, new object[] { key });
            return UnityEngine.Input.GetKeyDown(key);
        }
        public static bool KeyHeld(KeyCode key)
        {
            // Resolves the GetKey overloads on each call, trying the two-argument form, then the
            // one-argument form, then Unity's own key state.
            var overload = typeof(ZInput).GetMethod("GetKey", Static, null, new[] { typeof(KeyCode), typeof(bool) }, null);
            if (overload != null) return (bool)overload.Invoke(null, new object[] { key, false });
            var legacy = typeof(ZInput).GetMethod("GetKey", Static, null, new[] { typeof(KeyCode) }, null);
            if (legacy != null) return (bool)legacy.Invoke(null, new object[] { key });
            return UnityEngine.Input.GetKey(key);
        }
        public static List<Container> Nearby(Player player, float radius)
        {
            var origin = player.transform.position;
            // Squared distances avoid a square root: with radius 10, a chest 6 units right and 8
            // ahead gives 36 + 64 = 100, which is not above 100 and is included. The nearest-first
            // order is the order Ownership.Begin walks chests.
            return UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(c => c != null && (c.transform.position - origin).sqrMagnitude <= radius * radius)
                .OrderBy(c => (c.transform.position - origin).sqrMagnitude).ToList();
        }
        public static string ChestPrefab(Container c)
        {
            if (c == null) return "";
            var name = c.gameObject.name;
            // Spawned objects carry a "(Clone)" suffix; for "piece_chest_wood(Clone)" the seven
            // characters are cut and trailing spaces trimmed, leaving "piece_chest_wood".
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7).TrimEnd();
            return name;
        }
        public static bool IsChest(ModConfig cfg, Container c)
        {
            if (c == null) return false;
            var prefab = ChestPrefab(c);
            return ChestNames.Contains(prefab) || cfg.IsAdditionalChest(prefab);
        }
        /// <summary>
        /// Reads the container's private network view field when it resolved, otherwise asks the
        /// game object for the component.
        /// </summary>
        public static ZNetView View(Container c) { return c == null ? null : ViewField == null ? c.GetComponent<ZNetView>() : ViewField.GetValue(c) as ZNetView; }
        /// <summary>
        /// Returns null when the chest may be used, otherwise the first failing reason, with the
        /// byte-level snapshot comparison last. With requireOwner false a chest held by another
        /// peer can still pass, which Ownership uses to decide whether asking for ownership is
        /// worthwhile.
        /// </summary>
        public static string CheckChest(ModConfig cfg, Container c, Player p, float radius, bool checkSnapshot, bool requireOwner = true)
        {
            if (c == null || !IsChest(cfg, c)) return "not a supported chest";
            if ((c.transform.position - p.transform.position).sqrMagnitude > radius * radius) return "out of range";
            var v = View(c);
            if (v == null || !v.IsValid() || v.GetZDO() == null) return "no valid network object";
            if (requireOwner && !v.IsOwner()) return "owned by another peer";
            // Both the local in-use flag and the networked in-use value are checked, so a chest
            // opened by another peer is refused as well.
            if (c.IsInUse() || v.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) return "in use";
            // If the access method did not resolve, every chest is refused here.
            if (Access == null || !(bool)Access.Invoke(c, new object[] { p.GetPlayerID() })) return "access denied or unavailable";
            if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return "ward protected";
            if (checkSnapshot)
            {
                var inv = c.GetInventory();
                if (inv == null) return "no inventory";
                // Compares the saved network item bytes with a fresh serialisation of the local
                // inventory; any difference means the local copy does not match what the network
                // object holds.
                var saved = v.GetZDO().GetByteArray(ZDOVars.s_items, null);
                if (saved == null || saved.Length == 0) return "no saved inventory snapshot";
                var pkg = new ZPackage(); inv.Save(pkg);
                if (!saved.SequenceEqual(pkg.GetArray())) return "local inventory not synchronized";
            }
            return null;
        }
        /// <summary>
        /// Yields an empty string for a null item, null shared data or a null name.
        /// </summary>
        public static string Key(ItemDrop.ItemData i) { return i != null && i.m_shared != null ? (i.m_shared.m_name ?? "") : ""; }
        public static string Display(ItemDrop.ItemData i) { string key = Key(i); return Localization.instance == null ? key : Localization.instance.Localize(key); }
        // A null reason identifies a candidate.
        public static string ItemSkipReason(ModConfig cfg, ItemDrop.ItemData i, HashSet<string> activeFoodKeys)
        {
            // Returns the first reason found, so order matters: invalid, equipped, unstackable and
            // nameless items are rejected before any food or category logic runs.
            if (i == null || i.m_shared == null || i.m_stack <= 0) return "invalid item";
            if (i.m_equipped) return "equipped";
            if (i.m_shared.m_maxStackSize <= 1) return "not stackable";
            var s = i.m_shared; string type = s.m_itemType.ToString();
            bool materialOrIngredient = s.m_itemType == ItemDrop.ItemData.ItemType.Material;
            string key = Key(i);
            if (key.Length == 0) return "missing item name";
            // Active foods are never deposited, whatever the food settings say.
            if (activeFoodKeys.Contains(key)) return "currently active food";
            bool consumableCategory = materialOrIngredient || type == "Consumable";
            bool edibleProduce = EdibleProduce.Contains(key) && consumableCategory;
            bool foodItem = s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f;
            bool sortEdible = cfg.SortEdibleProduce.Value && edibleProduce;
            bool sortFood = cfg.SortInactiveFood.Value && consumableCategory && foodItem && !edibleProduce;
            // Example: raspberries typed Consumable with a food value are edible produce, and
            // sortFood excludes edible produce, so with SortEdibleProduce off the result is
            // "edible produce disabled".
            if (foodItem && !sortEdible && !sortFood) return edibleProduce ? "edible produce disabled" : "food sorting disabled or protected category";
            // Items that neither setting enabled pass only as materials or trophy types.
            if (!sortEdible && !sortFood && !materialOrIngredient && type != "Trophy" && type != "Trophie" && type != "BossTrophy" && type != "BossTrophie")
                return "protected category: " + type;
            // Exclusions and the allowlist are tested against the localised display name, the raw
            // key and the drop prefab name, so a config entry may use any of the three.
            string display = Display(i), prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "";
            if (cfg.IsExcluded(display) || cfg.IsExcluded(key) || cfg.IsExcluded(prefab)) return "excluded by config";
            if (cfg.UseAllowlist.Value && !cfg.Matches(display) && !cfg.Matches(key) && !cfg.Matches(prefab)) return "not on allowlist";
            return null;
        }
        public static bool Matches(ModConfig cfg, ItemDrop.ItemData i, HashSet<string> activeFoodKeys) { return ItemSkipReason(cfg, i, activeFoodKeys) == null; }
        /// <summary>
        /// The kept count is the largest amount configured for any of the item's three names, e.g.
        /// 20 by display name and 50 by prefab give 50; DepositProtectedItems forces it to zero.
        /// </summary>
        public static int EffectiveKeep(ModConfig cfg, ItemDrop.ItemData item)
        {
            if (cfg.DepositProtectedItems.Value) return 0;
            int best = Math.Max(cfg.KeepFor(Display(item)), cfg.KeepFor(Key(item)));
            if (item.m_dropPrefab != null) best = Math.Max(best, cfg.KeepFor(item.m_dropPrefab.name));
            return best;
        }
        public static bool IsProtectedSlot(ModConfig cfg, ItemDrop.ItemData item, int width)
        {
            // Slots are numbered row by row from the top left: in an 8-wide grid the item at x 2,
            // y 1 is slot 10, protected when ProtectSlots is above 10.
            return !cfg.DepositProtectedItems.Value && item.m_gridPos.y * width + item.m_gridPos.x < cfg.ProtectSlots.Value;
        }
        /// <summary>
        /// Matches on name key, quality and world level; MergeCompatible adds the per-instance
        /// fields on top of this.
        /// </summary>
        public static bool SameType(ItemDrop.ItemData a, ItemDrop.ItemData b) { return a != null && b != null && Key(a) == Key(b) && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel; }
        public static bool MergeCompatible(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Custom item data is not inspected or copied. Only merge when all of its engine-visible
            // fields match and there is no custom data, avoiding invisible per-instance differences.
            return SameType(a, b) && a.m_variant == b.m_variant && a.m_cheated == b.m_cheated &&
                a.m_crafterID == b.m_crafterID && a.m_crafterName == b.m_crafterName &&
                a.m_durability == b.m_durability &&
                (a.m_customData == null || a.m_customData.Count == 0) &&
                (b.m_customData == null || b.m_customData.Count == 0);
        }
        public static int Move(Inventory from, Inventory to, ItemDrop.ItemData item, int count, int x, int y)
        {
            // Returns 0 without moving anything when the count is not positive or the item is no
            // longer in the source.
            if (count <= 0 || !from.GetAllItems().Contains(item)) return 0;
            int source = item.m_stack;
            to.MoveItemToThis(from, item, count, x, y);
            // The moved amount is worked out from what remains: moving 30 from a stack of 50
            // leaves 20, giving 30; when the whole stack leaves, the item is gone from the source
            // and remaining is 0.
            int remaining = from.GetAllItems().Contains(item) ? item.m_stack : 0;
            int moved = source - remaining;
            // A negative result or one above the request throws instead of returning a count the
            // caller cannot rely on.
            if (moved < 0 || moved > count) throw new InvalidOperationException("Unexpected transfer amount: " + moved);
            return moved;
        }
    }
}
