// Stand-in for BepInEx.Configuration, the same in BepInEx 5 and 6: a plug-in's settings, kept
// in a plain "[Section]" / "Key = value" file and saved on every change. Not BepInEx.
using System.Globalization;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly Dictionary<(string Section, string Key), string> _read = [];
    private readonly List<ConfigEntryBase> _entries = [];

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath)) Read();
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    /// <summary>Raised after any entry of this file changed.</summary>
    public event EventHandler<SettingChangedEventArgs>? SettingChanged;

    /// <summary>An entry with the value the file holds, or <paramref name="defaultValue"/> when it holds none that reads.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>As above; a value outside the description's acceptable range is clamped into it.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        if (_entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key) is { } known)
            return known;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        _entries.Add(entry);
        Load(entry);
        Save();
        return entry;
    }

    /// <summary>Reads the file again and gives each bound entry the value it now holds.</summary>
    public void Reload()
    {
        _read.Clear();
        if (File.Exists(ConfigFilePath)) Read();
        foreach (var entry in _entries) Load(entry);
        // A reload is announced here through SettingChanged with a null entry, unlike BepInEx,
        // which raises its separate ConfigReloaded event instead.
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(null));
    }

    private void Load(ConfigEntryBase entry)
    {
        if (_read.TryGetValue((entry.Section, entry.Key), out var text) && Parse(text, entry.SettingType) is { } value)
            entry.Load(entry.Description.AcceptableValues?.Clamp(value) ?? value);
    }

    internal void Changed(ConfigEntryBase entry)
    {
        Save();
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }

    /// <summary>
    /// This stub writes only the bound entries, each as its description and a key line; BepInEx
    /// also keeps values read for keys nobody bound and writes setting type and default value
    /// lines, whereas here an unbound key read from the file is dropped on the next save.
    /// </summary>
    public void Save()
    {
        var dir = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var file = new StreamWriter(ConfigFilePath);
        foreach (var section in _entries.GroupBy(e => e.Section))
        {
            file.WriteLine("[" + section.Key + "]");
            foreach (var entry in section)
                file.WriteLine("# " + entry.Description + Environment.NewLine + entry.Key + " = " + entry.Text);
            file.WriteLine();
        }
    }

    private void Read()
    {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var eq)
                _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    private static object? Parse(string text, Type type)
    {
        if (type.IsEnum) return Enum.TryParse(type, text, true, out var member) ? member : null;
        try { return Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }
}

public abstract class ConfigEntryBase(string section, string key, ConfigDescription description)
{
    public string Section { get; } = section;
    public string Key { get; } = key;
    public ConfigDescription Description { get; } = description;
    public abstract Type SettingType { get; }
    internal abstract string Text { get; }
    internal abstract void Load(object value);
}

public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
{
    public string Description { get; } = description;
    public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    public override string ToString() => Description;
}

public abstract class AcceptableValueBase
{
    internal abstract object Clamp(object value);
}

/// <summary>The values from <paramref name="minValue"/> to <paramref name="maxValue"/>.</summary>
public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    internal override object Clamp(object value) =>
        minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private readonly ConfigFile _file;
    private T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : base(section, key, description)
    {
        _file = file;
        _value = DefaultValue = defaultValue;
    }

    public T DefaultValue { get; }

    /// <summary>Setting a different value saves the file and raises SettingChanged.</summary>
    public T Value
    {
        get => _value;
        // This stub stores the new value without clamping it into the description's acceptable
        // range, unlike BepInEx, whose setter clamps first.
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            _file.Changed(this);
        }
    }

    public event EventHandler? SettingChanged;

    public override Type SettingType => typeof(T);

    internal override void Load(object value) => _value = (T)value;

    internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";
}

/// <summary><see cref="ChangedSetting"/> is null when the whole file was reloaded.</summary>
public sealed class SettingChangedEventArgs(ConfigEntryBase? changedSetting) : EventArgs
{
    public ConfigEntryBase? ChangedSetting { get; } = changedSetting;
}
