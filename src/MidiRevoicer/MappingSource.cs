namespace MidiRevoicer;

/// <summary>Původ nastaveného mapování do PA-5X.</summary>
public enum MappingSource
{
    /// <summary>Ještě nemapováno.</summary>
    None,
    /// <summary>Naplněno automaticky hledáním nejlepší shody.</summary>
    Auto,
    /// <summary>Zadáno ručně uživatelem.</summary>
    Manual,
}
