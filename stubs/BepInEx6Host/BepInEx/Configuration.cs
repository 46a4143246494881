// Stand-in for BepInEx 6's BepInEx.Configuration: a plug-in's settings, kept in a plain
// "[Section]" / "Key = value" file and saved on every change. Not BepInEx.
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
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        if (_entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key) is { } known)
            return known;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        if (_read.TryGetValue((section, key), out var text) && Parse<T>(text) is { } value) entry.Load(value);
        _entries.Add(entry);
        Save();
        return entry;
    }

    internal void Changed(ConfigEntryBase entry)
    {
        Save();
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }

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

    private static object? Parse<T>(string text)
    {
        try { return Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }
}

public abstract class ConfigEntryBase(string section, string key, string description)
{
    public string Section { get; } = section;
    public string Key { get; } = key;
    public string Description { get; } = description;
    internal abstract string Text { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private readonly ConfigFile _file;
    private T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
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
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            _file.Changed(this);
        }
    }

    public event EventHandler? SettingChanged;

    internal void Load(object value) => _value = (T)value;

    internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";
}

public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; } = changedSetting;
}
