/*
 * Runs karaoke-style rows through LeadsheetExporter and checks the RTF it writes: rows starting
 * with @ are dropped, chords appear bold in brackets before the next syllable, and braces and
 * Czech letters are escaped.
 */
namespace MidiRevoicer.Tests;

public class LeadsheetExporterTests
{
    [Fact]
    public void LeadSheetHoldsBoldChordsLineAndVerseBreaksAndEscapedCzech()
    {
        // "/A " keeps its trailing space, so it does not match the chord pattern and stays a word.
        var rows = new[] { "@KMIDI KARAOKE FILE", "/@TPíseň", "/Ami", "/Ži", "la ", "", "/A ", "G7", "dne ", "Dmi", "\\{Dru}", "há " }
            .Select(text => new LyricRow { Text = text })
            .ToList();
        var path = Path.Combine(Path.GetTempPath(), $"leadsheet-{Guid.NewGuid():N}.rtf");

        LeadsheetExporter.Export(rows, "Píseň", path);

        var rtf = File.ReadAllText(path);
        File.Delete(path);
        Assert.StartsWith(@"{\rtf1", rtf);
        Assert.DoesNotContain("@", rtf);
        Assert.Contains(@"{\b\fs36 P\u237?se\u328?}\par\par {\b [Ami]}\u381?ila \par A {\b [G7]}dne \par\par {\b [Dmi]}\{Dru\}h\u225? }", rtf);
    }
}
