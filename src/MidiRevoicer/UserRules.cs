/*
 * Stores per-program sound overrides as JSON in the application-data folder. Each override is
 * keyed by GM program number and keeps only the sound's Cc00, Cc32 and Pc. The file is read once
 * into a static cache on first use; Set changes the cache and rewrites the whole file. Find
 * matches a stored rule against the given database, and Apply moves the matching sound to the top
 * of a candidate list.
 */
using System.Text.Json;
using Pa5xMapping;

namespace MidiRevoicer;

/// <summary>Uživatelem ručně vybrané zvuky — přežívají restart aplikace v %AppData%.</summary>
public static class UserRules
{
    private sealed record Rule(int Cc00, int Cc32, int Pc);

    /// <summary>
    /// The cache stays null until the first Load and is never reread from disk, so changes made to
    /// the file during a run are not seen.
    /// </summary>
    private static Dictionary<int, Rule>? _cache;

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "MidiRevoicer", "user_rules.json");

    private static Dictionary<int, Rule> Load()
    {
        if (_cache is not null) return _cache;
        try
        {
            // A null deserialization result or a read error both leave an empty dictionary, which
            // is then cached.
            _cache = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<int, Rule>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { _cache = new(); }
        return _cache;
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* uložení pravidel nesmí shodit aplikaci */ }
    }

    public static void Set(int gmProgram, Pa5xSound sound)
    {
        // Load runs before Save so that _cache is not null when it is serialized. A new rule
        // replaces any earlier one for the same program.
        Load()[gmProgram] = new Rule(sound.Cc00, sound.Cc32, sound.Pc);
        Save();
    }

    /// <summary>Pokud je pro program uloženo uživatelské pravidlo dostupné v databázi, vrací ho; jinak null.</summary>
    public static Pa5xSound? Find(int gmProgram, SoundDatabase db)
    {
        // A rule whose three values no longer match any sound in the database gives null, the same
        // as having no rule.
        if (!Load().TryGetValue(gmProgram, out var rule)) return null;
        return db.Sounds.FirstOrDefault(s =>
            s.Cc00 == rule.Cc00 && s.Cc32 == rule.Cc32 && s.Pc == rule.Pc);
    }

    /// <summary>Umístí uživatelský preferovaný zvuk na vrchol kandidátů programu (předpokládá seznam seřazený sestupně).</summary>
    public static IReadOnlyList<RevoiceCandidate> Apply(int gmProgram,
        IReadOnlyList<RevoiceCandidate> candidates, SoundDatabase db)
    {
        var preferred = Find(gmProgram, db);
        if (preferred is null) return candidates;
        // The score double.MaxValue keeps the preferred sound above any scored candidate.
        var list = new List<RevoiceCandidate> { new(preferred, double.MaxValue) };
        // Entries equal to the preferred sound are dropped so that it appears only once.
        list.AddRange(candidates.Where(c => c.Sound != preferred));
        return list;
    }
}
