/*
 * Binds every add-on setting to a BepInEx config file and turns the free-text chest, item and keep
 * settings into lookup tables that callers query by name. The constructor binds all entries, hooks
 * Rebuild to the file's SettingChanged event, then calls Rebuild once, so the tables are filled
 * before first use and refilled after any later edit. Matches, IsExcluded and KeepFor normalize
 * their argument the same way Rebuild normalized the entries (trimmed, invariant lower case),
 * which lets config text and queries compare ordinally. Additional chest names skip this
 * normalization, so they stay case-sensitive.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace PackRat
{
    internal sealed class ModConfig
    {
        private readonly ManualLogSource _log;
        private readonly ConfigFile _file;
        /// <summary>
        /// Holds AdditionalChests prefab names trimmed but with their case kept; the Ordinal
        /// comparer makes lookups case-sensitive.
        /// </summary>
        private readonly HashSet<string> _additionalChests = new HashSet<string>(StringComparer.Ordinal);

        public ConfigEntry<KeyCode> Key;
        public ConfigEntry<bool> EnablePreview;
        public ConfigEntry<KeyCode> PreviewModifier;
        public ConfigEntry<float> Radius;
        public ConfigEntry<bool> AllowNewSlots;
        public ConfigEntry<int> ProtectSlots;
        public ConfigEntry<bool> DepositProtectedItems;
        public ConfigEntry<int> StackCapOverride;
        public ConfigEntry<bool> CompactInventory;
        public ConfigEntry<string> AdditionalChests;
        public ConfigEntry<bool> AutoOwnership;
        public ConfigEntry<float> OwnershipTimeout;
        public ConfigEntry<bool> UseAllowlist;
        public ConfigEntry<bool> SortEdibleProduce;
        public ConfigEntry<bool> SortInactiveFood;
        public ConfigEntry<string> AllowedItems, ExcludedItems, KeepAmounts;
        public ConfigEntry<bool> VerboseLog;

        /// <summary>
        /// Rebuild parses this like any user value: an entry ending in * becomes a prefix, so Wood*
        /// yields the prefix wood. Spaces inside names are kept, so Fine Wood is stored as fine
        /// wood, not finewood.
        /// </summary>
        private const string DefaultAllowed =
            "Wood*,Fine Wood,Core Wood,Ancient Bark,Yggdrasil Wood,Stone,Copper Ore,Tin Ore,Iron Scrap,Silver Ore,Black Metal Scraps,Flint,Obsidian,Coal,Surtling Core,Bone*,Dragon Tear,Tar,Needles,Pine Cone,Feathers,Thread,Chain,Deer Hide,Leather Scraps,Amber,Ruby,Topaz,Greydwarf Eye";

        /// <summary>
        /// These five tables hold only normalized keys. Rebuild clears and refills all of them.
        /// </summary>
        private readonly HashSet<string> _exact = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> _prefixes = new List<string>();
        private readonly HashSet<string> _excluded = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> _excludedPrefixes = new List<string>();
        /// <summary>
        /// Stores keep amounts exactly as parsed, negatives included. KeepFor clamps them to zero
        /// when read.
        /// </summary>
        private readonly Dictionary<string, int> _keep = new Dictionary<string, int>(StringComparer.Ordinal);

        public ModConfig(ConfigFile file, ManualLogSource log)
        {
            _log = log;
            _file = file;
            Key = file.Bind("Sort", "Key", KeyCode.K,
                new ConfigDescription("Key that triggers one sort pass."));
            EnablePreview = file.Bind("Preview", "Enabled", true,
                "Enable the optional deposit preview.");
            PreviewModifier = file.Bind("Preview", "Modifier", KeyCode.LeftShift,
                "Hold this with the sort key to open the preview. LeftShift also accepts RightShift.");
            Radius = file.Bind("Sort", "Radius", 30f,
                new ConfigDescription("Metres from the player to count a chest as nearby.",
                                       new AcceptableValueRange<float>(2f, 150f)));
            AllowNewSlots = file.Bind("Sort", "AllowNewSlots", true,
                new ConfigDescription("May an item be parked in a completely empty chest slot? Partial stacks are allowed when needed to respect keep amounts and stack limits."));
            ProtectSlots = file.Bind("Sort", "ProtectSlots", 8,
                new ConfigDescription("Protect the first N inventory slots from moves (counted in keep totals). Raise this if your hotbar keeps getting shuffled.",
                                       new AcceptableValueRange<int>(0, 99)));
            DepositProtectedItems = file.Bind("Sort", "DepositProtectedItems", false,
                new ConfigDescription("Allow otherwise eligible items to bypass Keep amounts and protected inventory slots for both instant and preview sorting. Gear, active foods, excluded items and other eligibility filters remain protected. This setting persists until disabled."));
            StackCapOverride = file.Bind("Sort", "StackCapOverride", 0,
                new ConfigDescription("Per-slot stack ceiling for chests. 0 = auto-detect from the game's own limits."));
            CompactInventory = file.Bind("Sort", "CompactInventory", false,
                new ConfigDescription("Close gaps by moving allowed materials only; protected slots and gear stay fixed."));
            AdditionalChests = file.Bind("Containers", "AdditionalChests", "",
                new ConfigDescription("Comma-separated exact, case-sensitive prefab names for modded stationary chests using vanilla Container networking. No wildcards. Enable only known compatible chests; see verbose log for names."));
            AutoOwnership = file.Bind("Multiplayer", "AutoOwnership", true,
                new ConfigDescription("Request idle remote chest ownership via the vanilla open handshake. False = original local-owner mode."));
            OwnershipTimeout = file.Bind("Multiplayer", "OwnershipTimeout", 3f,
                new ConfigDescription("Seconds to wait for a grant and synchronized inventory per chest.",
                                       new AcceptableValueRange<float>(1f, 10f)));
            UseAllowlist = file.Bind("Items", "UseAllowlist", false,
                new ConfigDescription("False = automatically sort eligible materials, trophies and enabled foods. True = also require an Allowed name match."));
            SortEdibleProduce = file.Bind("Items", "SortEdibleProduce", true,
                new ConfigDescription("Allow raw edible berries, crops and ordinary mushrooms. Active foods stay protected. Non-edible materials are unaffected."));
            SortInactiveFood = file.Bind("Items", "SortInactiveFood", true,
                new ConfigDescription("Allow inactive edible foods, including cooked meals. Currently active foods and non-food consumables remain protected. Known raw produce is controlled separately by SortEdibleProduce."));
            AllowedItems = file.Bind("Items", "Allowed", DefaultAllowed, new ConfigDescription("Optional comma-separated allowlist, used only when UseAllowlist is true. Display names, internal tokens or prefab names; trailing * matches a prefix."));
            ExcludedItems = file.Bind("Items", "Excluded", "",
                new ConfigDescription("Always keep these items in your inventory. Comma-separated display names, internal tokens or prefab names; trailing * matches a prefix. Raw cooking ingredients classified as Material can be excluded here."));
            KeepAmounts = file.Bind("Items", "Keep", "FineWood=20;GreydwarfEye=10;SurtlingCore=2",
                new ConfigDescription("Minimum carried amounts. Default reserves one wooden portal. Clear to disable reservations or edit individual amounts."));
            VerboseLog = file.Bind("Log", "Verbose", false, "Print every inventory item, category, eligibility and transfer budget to the log.");
            // SettingChanged fires for a change to any entry, so every edit rebuilds all tables.
            // It is hooked before the first Rebuild, so no change after construction is missed.
            file.SettingChanged += (a, b) => Rebuild();
            Rebuild();
        }

        /// <summary>
        /// Saves right away so the toggle stays in the file across restarts. Assigning Value also
        /// counts as a setting change, so the tables are rebuilt.
        /// </summary>
        public void SetDepositProtectedItems(bool enabled)
        {
            DepositProtectedItems.Value = enabled;
            _file.Save();
        }

        /// <summary>
        /// Uses an exact ordinal match against the trimmed config text. MyChest and mychest count
        /// as different prefabs.
        /// </summary>
        public bool IsAdditionalChest(string prefab)
        {
            return _additionalChests.Contains(prefab);
        }

        public bool Matches(string key)
        {
            // Null or empty input returns false before normalizing. An allowlist entry of just *
            // leaves an empty prefix, which matches every key. Example: Bone* gives the prefix
            // bone, so "Bone Fragments" normalizes to "bone fragments" and matches.
            if (string.IsNullOrEmpty(key)) return false;
            key = Normalize(key);
            if (_exact.Contains(key)) return true;
            for (int i = 0; i < _prefixes.Count; i++) if (key.StartsWith(_prefixes[i], StringComparison.Ordinal)) return true;
            return false;
        }

        public bool IsExcluded(string key)
        {
            // Normalize turns null into empty, so null and whitespace-only keys return false here.
            // An Excluded entry of * gives an empty prefix, which excludes every non-empty key.
            key = Normalize(key); if (key.Length == 0) return false;
            if (_excluded.Contains(key)) return true;
            foreach (string prefix in _excludedPrefixes) if (key.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// An unknown name returns 0. Because spaces are kept, KeepFor("SurtlingCore") finds the
        /// default 2, while KeepFor("Surtling Core") looks up "surtling core" and returns 0.
        /// </summary>
        public int KeepFor(string key) { int n; return _keep.TryGetValue(Normalize(key), out n) ? Math.Max(0, n) : 0; }

        private void Rebuild()
        {
            // Each table is cleared before it is refilled, so entries removed from the config stop
            // applying.
            _additionalChests.Clear();
            foreach (string value in Split(AdditionalChests.Value, ',')) _additionalChests.Add(value);
            _exact.Clear(); _prefixes.Clear(); _keep.Clear();
            _excluded.Clear(); _excludedPrefixes.Clear();
            // Split already drops blank tokens, so n is never empty here. A lone * still becomes
            // an empty prefix.
            foreach (string s in Split(ExcludedItems.Value, ',')) { string n = Normalize(s); if (n.EndsWith("*", StringComparison.Ordinal)) _excludedPrefixes.Add(n.Substring(0, n.Length - 1)); else _excluded.Add(n); }
            foreach (string s in Split(AllowedItems.Value, ',')) { string n = Normalize(s); if (n.Length == 0) continue; if (n[n.Length - 1] == '*') _prefixes.Add(n.Substring(0, n.Length - 1)); else _exact.Add(n); }
            // Keep entries are separated by semicolons, not commas. An entry is skipped if it has
            // no '=', if '=' is its first character, or if its value is not an integer. If a name
            // repeats, the last entry wins. Example: "FineWood = 20" stores finewood → 20.
            foreach (string s in Split(KeepAmounts.Value, ';'))
            { int eq = s.IndexOf('='); if (eq <= 0) continue; string n = Normalize(s.Substring(0, eq)); int v; if (int.TryParse(s.Substring(eq + 1).Trim(), out v)) _keep[n] = v; }
            // Logs rule counts after every rebuild. Prefix and exact exclusions are added
            // together, and allowlist counts are not shown.
            _log.LogInfo("PackRat filters: " + (UseAllowlist.Value ? "allowlist" : "automatic materials + trophies")
                + "; edible produce=" + SortEdibleProduce.Value + "; inactive food=" + SortInactiveFood.Value
                + "; " + (_excluded.Count + _excludedPrefixes.Count) + " exclusion rules, " + _keep.Count + " keep rules.");
        }

        /// <summary>
        /// Treats null as empty, trims each token and drops blank ones: " a,,b " yields "a" and
        /// "b". The results are produced lazily on each enumeration.
        /// </summary>
        private static IEnumerable<string> Split(string src, char sep)
        { foreach (string s in (src ?? string.Empty).Split(sep)) { string t = s.Trim(); if (t.Length > 0) yield return t; } }

        /// <summary>
        /// Invariant lower-casing keeps matching the same whatever the player's system culture.
        /// </summary>
        private static string Normalize(string s) { return (s ?? string.Empty).Trim().ToLowerInvariant(); }
    }
}
