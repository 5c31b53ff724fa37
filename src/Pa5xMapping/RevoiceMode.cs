namespace Pa5xMapping;

/// <summary>How the engine looks for a Pa5X sound: the exact GM/XG match, or a richer Factory sound.</summary>
public enum RevoiceMode
{
    /// <summary>
    /// Safe mode looks only at GM/XG sounds with the same program number.
    /// </summary>
    Safe,
    Rich,
}
