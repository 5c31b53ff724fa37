using System.Text;
using System.Text.RegularExpressions;

namespace MidiRevoicer;

/// <summary>Writes the lyrics with their chords as a printable RTF lead sheet.</summary>
public static class LeadsheetExporter
{
    /// <summary>A chord written as a row of its own: C, Ami, G7, F#m, Bb, H7, C/E...</summary>
    private static readonly Regex Chord = new(@"^[A-H][#b]?(maj|mi|m|dim|aug|sus|add)?\d*(/[A-H][#b]?)?$");

    /// <summary>The title, then the rows: '/' starts a line, '\' a verse, a chord goes bold in brackets before its syllable.</summary>
    public static void Export(IEnumerable<LyricRow> rows, string title, string path)
    {
        // RTF font sizes are in half-points: fs24 is 12 pt body text and fs36 an 18 pt title.
        var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs24 ");
        rtf.Append(@"{\b\fs36 ").Append(Escape(title)).Append(@"}\par\par ");
        string pendingBreak = "";
        var pendingChords = new StringBuilder();
        bool started = false;
        foreach (var row in rows.Where(r => !string.IsNullOrWhiteSpace(r.Text)))
        {
            var text = row.Text.TrimStart('/', '\\');
            if (text.StartsWith('@')) continue; // a karaoke header row (@KMIDI, @T title...) is no lyric
            // '\' wins over '/' when both came since the last syllable. Nothing is added before
            // the first syllable, so the sheet never starts with a blank line.
            if (started && row.Text[0] == '\\') pendingBreak = @"\par\par ";
            else if (started && row.Text[0] == '/' && pendingBreak.Length == 0) pendingBreak = @"\par ";
            // Example: "Ami" and "/G7" are chords, "/A" is a word, and a bare "A" row is a chord.
            if (Chord.IsMatch(text) && (text.Length > 1 || text == row.Text)) // a lone letter starting a line or verse is a word (A, E...)
            {
                // a chord waits for its syllable, after the syllable's line or verse break
                pendingChords.Append($@"{{\b [{Escape(text)}]}}");
                continue;
            }
            // Waiting chords go right before the syllable, after any line or verse break.
            rtf.Append(pendingBreak).Append(pendingChords).Append(Escape(text));
            pendingBreak = "";
            pendingChords.Clear();
            started = true;
        }
        // Chords left after the last syllable are still written.
        rtf.Append(pendingBreak).Append(pendingChords).Append('}');
        File.WriteAllText(path, rtf.ToString(), Encoding.ASCII);
    }

    private static string Escape(string text) => string.Concat(text.Select(c => c switch
    {
        '\\' or '{' or '}' => $@"\{c}",
        > '\x7f' => $@"\u{(short)c}?",
        _ => c.ToString(),
    }));
}
