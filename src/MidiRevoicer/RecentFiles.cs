/*
 * Keeps small per-user text files in the application-data folder: a most-recent-first list of
 * opened paths, the last MIDI output port name, and key=value settings. Every method swallows I/O
 * errors. Loaders fall back to an empty list, null or an empty dictionary, and savers silently do
 * nothing, so a missing or locked file never stops the caller. Add and Remove read the list
 * through Load and then rewrite the whole file.
 */
namespace MidiRevoicer;

/// <summary>Seznam nedávno otevřených MIDI souborů v %AppData%, nejnovější první.</summary>
public static class RecentFiles
{
    private const int MaxItems = 12;

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MidiRevoicer", "recent.txt");

    public static List<string> Load()
    {
        try
        {
            // Blank lines are dropped, so a stray empty line never shows up as an entry.
            return File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Where(l => !string.IsNullOrWhiteSpace(l)).ToList()
                : new List<string>();
        }
        catch { return new List<string>(); }
    }

    public static void Add(string path)
    {
        try
        {
            var list = Load();
            // Duplicates are matched case-insensitively, so reopening a file moves its entry to
            // the front instead of adding a second one.
            list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, path);
            // With 13 entries this removes one item from index 12, which keeps the newest 12.
            if (list.Count > MaxItems) list.RemoveRange(MaxItems, list.Count - MaxItems);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, list);
        }
        catch { }
    }

    // MIDI výstupní port

    private static string PortFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MidiRevoicer", "port.txt");

    public static string? LoadPort()
    {
        try { return File.Exists(PortFilePath) ? File.ReadAllText(PortFilePath).Trim() : null; }
        catch { return null; }
    }

    public static void SavePort(string name)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PortFilePath)!);
            File.WriteAllText(PortFilePath, name);
        }
        catch { }
    }

    // Obecná key=value nastavení (jazyk atd.)

    private static string SettingsFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MidiRevoicer", "settings.txt");

    public static Dictionary<string, string> LoadSettings()
    {
        try
        {
            var d = new Dictionary<string, string>();
            if (!File.Exists(SettingsFilePath)) return d;
            foreach (var line in File.ReadAllLines(SettingsFilePath))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=' or with '=' at the start are skipped. The split is at the
                // first '=', so "a=b=c" gives key "a" and value "b=c". A later duplicate key
                // overwrites an earlier one.
                if (eq > 0) d[line[..eq]] = line[(eq + 1)..];
            }
            return d;
        }
        catch { return new Dictionary<string, string>(); }
    }

    public static void SaveSettings(Dictionary<string, string> settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
            // The file is replaced with exactly the given entries, so the caller has to pass the
            // complete set.
            File.WriteAllLines(SettingsFilePath,
                settings.Select(kv => $"{kv.Key}={kv.Value}"));
        }
        catch { }
    }

    public static void Remove(string path)
    {
        try
        {
            var list = Load();
            list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            File.WriteAllLines(FilePath, list);
        }
        catch { }
    }
}
