/*
 * Exercises the persisted stores UserRules, RecentFiles, BackupService and Loc, which keep state
 * between calls, so each test writes what it later reads back. Candidate lists come from the
 * shared sound database.
 */
using Pa5xMapping;

namespace MidiRevoicer.Tests;

public class SettingsTests
{
    private readonly RevoiceEngine _engine = new(RevoiceEngineTests.Db);

    [Fact]
    public void UserRuleSoundComesFirstAndAMissingSoundIsIgnored()
    {
        var db = RevoiceEngineTests.Db;
        var picked = db.Sounds.First(s => s.Name == "Upright Piano");
        UserRules.Set(0, picked);
        // A copy of the picked sound with changed program and bank numbers; it matches no database
        // sound, so Apply must return the very same list instance.
        UserRules.Set(1, picked with { Pc = 99, Cc32 = 99 });

        var forPiano = UserRules.Apply(0, _engine.GetCandidates(0, RevoiceMode.Rich), db);
        var forBright = _engine.GetCandidates(1, RevoiceMode.Rich);

        Assert.Equal(picked, forPiano[0].Sound);
        // The user's sound must appear once, moved to the front rather than duplicated.
        Assert.Single(forPiano, c => c.Sound == picked);
        Assert.Same(forBright, UserRules.Apply(1, forBright, db));
    }

    [Fact]
    public void RecentFilesKeepTwelveNewestWithoutDuplicatesBesideThePortAndSettings()
    {
        RecentFiles.SavePort("Pa5X MIDI Out");
        RecentFiles.SaveSettings(new Dictionary<string, string> { ["Language"] = "English" });
        // After 14 adds only the twelve newest remain, song13 down to song2. Re-adding song5 in
        // other casing replaces it at the front, still 12 items. Removing song13 leaves 11, with
        // song12 second.
        for (int i = 0; i < 14; i++) RecentFiles.Add($"/songs/song{i}.mid");
        RecentFiles.Add("/SONGS/Song5.MID");
        RecentFiles.Remove("/songs/song13.mid");

        var recent = RecentFiles.Load();

        Assert.Equal(11, recent.Count);
        Assert.Equal("/SONGS/Song5.MID", recent[0]);
        Assert.Equal("/songs/song12.mid", recent[1]);
        Assert.Single(recent, p => p.Equals("/songs/song5.mid", StringComparison.OrdinalIgnoreCase));
        Assert.Equal("Pa5X MIDI Out", RecentFiles.LoadPort());
        Assert.Equal("English", RecentFiles.LoadSettings()["Language"]);
    }

    [Fact]
    public void BackupExportThenImportBringsTheFilesBack()
    {
        var zip = Path.Combine(Path.GetTempPath(), $"midirevoicer-backup-{Guid.NewGuid():N}.zip");
        RecentFiles.SavePort("Before backup");
        // The backup captures "Before backup"; importing it after the change must bring that port
        // name back.
        BackupService.Export(zip);
        RecentFiles.SavePort("After backup");

        BackupService.Import(zip);

        Assert.Equal("Before backup", RecentFiles.LoadPort());
        File.Delete(zip);
    }

    [Fact]
    public void SwitchingLanguageSwitchesTheStrings()
    {
        Loc.Instance.SetLanguage(AppLanguage.English);
        Assert.Equal("Open MIDI", Loc.Instance["OpenMidi"]);

        Loc.Instance.SetLanguage(AppLanguage.Czech);
        Assert.Equal("Otevřít MIDI", Loc.Instance["OpenMidi"]);
        // An unknown key comes back as the key itself.
        Assert.Equal("NoSuchKey", Loc.Instance["NoSuchKey"]);
    }
}
