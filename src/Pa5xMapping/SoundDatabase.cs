using System.Text.Json;

namespace Pa5xMapping;

/// <summary>The Pa5X sound list, loaded from pa5x_sounds.json.</summary>
public sealed class SoundDatabase
{
    /// <summary>
    /// Only Load builds one. A file holding JSON null gives an empty list, and property names match
    /// case-sensitively by default.
    /// </summary>
    private SoundDatabase(IReadOnlyList<Pa5xSound> sounds) => Sounds = sounds;

    /// <summary>Every sound, in file order.</summary>
    public IReadOnlyList<Pa5xSound> Sounds { get; }

    /// <summary>Reads a JSON array of sounds.</summary>
    public static SoundDatabase Load(string path) =>
        new(JsonSerializer.Deserialize<List<Pa5xSound>>(File.ReadAllText(path)) ?? new());

    /// <summary>The sounds whose category is exactly this one.</summary>
    public IEnumerable<Pa5xSound> InCategory(string category) =>
        Sounds.Where(s => s.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
}
