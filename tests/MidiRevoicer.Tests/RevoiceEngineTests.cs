/*
 * Runs RevoiceEngine against the real sound database copied beside the test binaries and checks
 * which sound each mode ranks first. Safe mode must lead with the program's GM sound, and Rich
 * mode with a Factory or Legacy match. When nothing scores well, Rich mode must fall back to the
 * GM sound. Drum channels must get only kits, and a program of 128 must throw.
 */
using Pa5xMapping;

namespace MidiRevoicer.Tests;

public class RevoiceEngineTests
{
    /// <summary>
    /// Loaded once and shared with SettingsTests through this internal field.
    /// </summary>
    internal static readonly SoundDatabase Db =
        SoundDatabase.Load(Path.Combine(AppContext.BaseDirectory, "pa5x_sounds.json"));

    private readonly RevoiceEngine _engine = new(Db);

    [Fact]
    public void SafeModeOffersTheProgramsGmSoundFirst()
    {
        var first = _engine.GetCandidates(25, RevoiceMode.Safe)[0].Sound;

        Assert.True(first.IsGmXg);
        Assert.Equal((121, 25), (first.Cc00, first.Pc));
    }

    [Fact]
    public void RichModeOffersTheFactoryMatchFirst()
    {
        var first = _engine.GetCandidates(26, RevoiceMode.Rich)[0].Sound;

        Assert.Equal(("Factory/Guitar", "Jazz Guitar"), (first.Category, first.Name));
    }

    [Fact]
    public void RichModeRescuesNylonGuitarFromLegacy()
    {
        var first = _engine.GetCandidates(24, RevoiceMode.Rich)[0].Sound;

        Assert.True(first.IsLegacy);
        Assert.Contains("Nylon", first.Name);
    }

    [Fact]
    public void RichModeFallsBackToTheGmSoundWhenNothingScoresWell()
    {
        // Program 125 must still lead with its own GM sound while offering the SFX category
        // further down the list.
        var candidates = _engine.GetCandidates(125, RevoiceMode.Rich);

        Assert.True(candidates[0].Sound.IsGmXg);
        Assert.Equal(125, candidates[0].Sound.Pc);
        Assert.Contains(candidates, c => c.Sound.Category == "Factory/SFX");
    }

    [Fact]
    public void DrumChannelGetsDrumKitsWithTheMatchingGmKitFirst()
    {
        var candidates = _engine.GetDrumCandidates(32);

        Assert.All(candidates, c => Assert.True(c.Sound.IsDrumKit));
        Assert.Equal(("GM/XG/Drum", "Jazz Kit"), (candidates[0].Sound.Category, candidates[0].Sound.Name));
    }

    [Fact]
    public void ProgramOutsideTheGmRangeThrows()
    {
        // GM programs run 0–127, so 128 is the first value out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => _engine.GetCandidates(128, RevoiceMode.Rich));
    }
}
