namespace MidiRevoicer;

/// <summary>Podporované jazyky rozhraní aplikace.</summary>
public enum AppLanguage
{
    /// <summary>
    /// Values are implicit, so Czech is 0 and English is 1. Reordering the members changes these
    /// values.
    /// </summary>
    Czech,
    English,
}
