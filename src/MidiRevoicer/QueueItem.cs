namespace MidiRevoicer;

/// <summary>Položka fronty k přehrání.</summary>
public sealed record QueueItem(string FullPath)
{
    /// <summary>
    /// This is worked out on every read. For example, C:\midi\song.mid gives song.mid.
    /// </summary>
    public string Name => Path.GetFileName(FullPath);
}
