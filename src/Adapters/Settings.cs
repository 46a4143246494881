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
    public TableSettings Current() => IsUninstallPrep ? TableSettings.GameDefaults : Saved();

    /// <summary>The player's settings as saved, whether or not uninstall prep is on.</summary>
    public TableSettings Saved() =>
        new(_carryWeight.Value, _itemWeight.Value, Overweight.Parse(_overweight.Value),
            _slowFrom.Value, _slowBy.Value, _grids, _items);

    /// <summary>Why a file's rules are not used; empty when both were read.</summary>
    public List<string> Problems { get; } = [];

    /// <summary>Saves the page's grid rules to the grids file, when they parse.</summary>
    public bool SaveGrids(string json, out string error)
    {
        if (!Write<Inventories>(_gridsPath, json, Inventories.TryParse, out var grids, out error)) return false;
        _grids = grids;
        return true;
    }

    /// <summary>Saves the page's item rules to the items file, when they parse.</summary>
    public bool SaveItems(string json, out string error)
    {
        if (!Write<Items>(_itemsPath, json, Items.TryParse, out var items, out error)) return false;
        _items = items;
        return true;
    }

    /// <summary>Writes the rules as the file holds them, then asks for them to be applied.</summary>
    private bool Write<T>(string path, string json, Parser<T> parse, out T value, out string error)
    {
        if (!parse(json, out value, out error)) return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return false;
        }
        LiveApply.Request();
        return true;
    }

    /// <summary>The file's rules; a missing file gives none, an unreadable one is logged and gives none.</summary>
    private T Read<T>(string path, Parser<T> parse, T none)
    {
        if (!File.Exists(path)) return none;
        try
        {
            if (parse(File.ReadAllText(path), out var value, out var error)) return value;
            Problem($"{path} was not read, its rules are not used: {error}");
        }
        catch (IOException e) { Problem($"{path} could not be read, its rules are not used: {e.Message}"); }
        return none;
    }

    private void Problem(string text)
    {
        Problems.Add(text);
        _log(text);
    }
}
