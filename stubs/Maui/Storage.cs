// Stand-in for MAUI Essentials' storage (Preferences, FileSystem): MAUI has no Linux target, so
// preferences are kept for real in preferences.json under FileSystem.Current.AppDataDirectory.
using System.Globalization;
using System.Text.Json;

namespace Microsoft.Maui.Storage;

public class FileSystem
{
    public static FileSystem Current { get; } = new();

    // This machine's user data folder; WALKINGPADREMOTE_APPDATA points it elsewhere (a test, a second app).
    public string AppDataDirectory => Directory.CreateDirectory(
        Environment.GetEnvironmentVariable("WALKINGPADREMOTE_APPDATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WalkingPadRemote")).FullName;
}

public static class Preferences
{
    private static readonly object Gate = new();
    private static string? _loadedPath;
    private static Dictionary<string, string> _values = new();

    public static string Get(string key, string defaultValue) => Read(key) ?? defaultValue;
    public static bool Get(string key, bool defaultValue) => Read(key) is { } v ? bool.Parse(v) : defaultValue;
    public static int Get(string key, int defaultValue) => Read(key) is { } v ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
    public static DateTime Get(string key, DateTime defaultValue) =>
        Read(key) is { } v ? DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : defaultValue;

    public static void Set(string key, string value) => Write(values => values[key] = value);
    public static void Set(string key, bool value) => Write(values => values[key] = value.ToString());
    public static void Set(string key, int value) => Write(values => values[key] = value.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Dates are stored as round-trip "o" text and read back with their Kind, whereas MAUI's
    /// Preferences store a DateTime as its ToBinary value.
    /// </summary>
    public static void Set(string key, DateTime value) => Write(values => values[key] = value.ToString("o", CultureInfo.InvariantCulture));
    public static void Remove(string key) => Write(values => values.Remove(key));
    public static void Clear() => Write(values => values.Clear());

    private static string? Read(string key)
    {
        lock (Gate)
            return Load().GetValueOrDefault(key);
    }

    private static void Write(Action<Dictionary<string, string>> change)
    {
        lock (Gate)
        {
            var values = Load();
            change(values);
            File.WriteAllText(_loadedPath!, JsonSerializer.Serialize(values));
        }
    }

    private static Dictionary<string, string> Load()
    {
        var path = Path.Combine(FileSystem.Current.AppDataDirectory, "preferences.json");
        if (path != _loadedPath)
        {
            _values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();
            _loadedPath = path;
        }
        return _values;
    }
}
