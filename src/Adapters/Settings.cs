using BepInEx.Configuration;
using PackRat.Core;

namespace PackRat.Adapters;

/// <summary>
/// The player's settings: BepInEx config entries for the numbers and switches, and the grids
/// and items JSON files under the config folder for the per-bag and per-item rules.
/// </summary>
internal sealed class Settings
{
    private const string Section = "Pack Rat";
    private delegate bool Parser<T>(string json, out T value, out string error);

    private readonly ConfigEntry<double> _carryWeight, _itemWeight;
    private readonly ConfigEntry<string> _overweight;
    private readonly ConfigEntry<int> _slowFrom, _slowBy;
    private readonly ConfigEntry<bool> _uninstallPrep;
    private readonly Action<string> _log;
    private readonly string _gridsPath, _itemsPath;
    private Inventories _grids;
    private Items _items;

    public Settings(ConfigFile config, string configPath, Action<string> log)
    {
        _log = log;
        var game = TableSettings.GameDefaults;
        _carryWeight = config.Bind(Section, "Carry weight", game.CarryWeight,
            $"Weight limit of every bag and storage, times the game's ({CarryWeight.MinMultiplier} to {CarryWeight.MaxMultiplier})");
        _itemWeight = config.Bind(Section, "Item weight", game.ItemWeight,
            $"Weight of every item, times the game's ({ItemWeight.Min} to {ItemWeight.Max})");
        _overweight = config.Bind(Section, "Overweight", Overweight.DefaultName,
            "The overweight slowdown: " + string.Join(", ", Overweight.Choices));
        _slowFrom = config.Bind(Section, "Slow from", game.SlowFrom,
            $"Custom: the slowdown starts at this percent of the weight limit ({Overweight.MinSlowFrom} to {Overweight.MaxSlowFrom})");
        _slowBy = config.Bind(Section, "Slow by", game.SlowBy,
            $"Custom: the slowdown in percent of the speed ({Overweight.MinSlowBy} to {Overweight.MaxSlowBy})");
        _uninstallPrep = config.Bind(Section, "Uninstall prep", false,
            "On: the game's own values are put back, so the mod can be removed");
        ScrollBarsEntry = config.Bind(Section, "Scroll bars", true,
            "Scroll bars on the settings page's wide bag grids");

        var folder = Path.Combine(configPath, "PackRat");
        _gridsPath = Path.Combine(folder, "grids.json");
        _itemsPath = Path.Combine(folder, "items.json");
        _grids = Read<Inventories>(_gridsPath, Inventories.TryParse, Inventories.Default);
        _items = Read<Items>(_itemsPath, Items.TryParse, Items.Default);
        config.SettingChanged += (_, _) => LiveApply.Request();
    }

    public ConfigEntry<bool> ScrollBarsEntry { get; }

    public bool IsUninstallPrep => _uninstallPrep.Value;

    /// <summary>What the tables get now; the game's own values while uninstall prep is on.</summary>
    public TableSettings Current() => IsUninstallPrep ? TableSettings.GameDefaults
        : new TableSettings(_carryWeight.Value, _itemWeight.Value, Overweight.Parse(_overweight.Value),
            _slowFrom.Value, _slowBy.Value, _grids, _items);

    /// <summary>The file's rules; a missing file gives none, an unreadable one is logged and gives none.</summary>
    private T Read<T>(string path, Parser<T> parse, T none)
    {
        if (!File.Exists(path)) return none;
        try
        {
            if (parse(File.ReadAllText(path), out var value, out var error)) return value;
            _log($"{path} was not read, its rules are not used: {error}");
        }
        catch (IOException e) { _log($"{path} could not be read, its rules are not used: {e.Message}"); }
        return none;
    }
}
