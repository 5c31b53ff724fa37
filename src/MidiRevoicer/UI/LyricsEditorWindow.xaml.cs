/*
 * Provides a dialog for editing a MIDI file's lyric and text events as a grid of rows that hold a
 * bar:beat:tick time, a type and the text. On opening, every lyric and text event is read into
 * rows sorted by time. Edits stay in the row list until Apply, which rewrites the file's events
 * from the rows. A 150 ms timer follows the shared player's position to show it and highlight the
 * row being sung. Pasted text is split into Czech syllables, and F5 stamps the current playback
 * time on the selected row and moves to the next row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using TextBox = System.Windows.Controls.TextBox;

namespace MidiRevoicer;

public partial class LyricsEditorWindow : FluentWindow
{
    private readonly MidiFile _file;
    private readonly TempoMap _tempoMap;
    private readonly List<LyricRow> _rows;
    private readonly PlayerService _player;
    private readonly DispatcherTimer _posTimer;
    private readonly string _songTitle;
    /// <summary>
    /// The row that currently has IsCurrent set, kept so a position change only clears and sets two
    /// rows instead of scanning them all.
    /// </summary>
    private LyricRow? _currentRow;

    /// <summary>
    /// Set only by a successful Apply, so the caller can tell the MIDI file was rewritten.
    /// </summary>
    public bool Changed { get; private set; }

    public LyricsEditorWindow(MidiFile file, PlayerService player, string songTitle = "")
    {
        InitializeComponent();

        _file = file;
        _player = player;
        _songTitle = songTitle;
        _tempoMap = file.GetTempoMap();

        // Polls playback every 150 ms; the timer is stopped when the window closes so it no longer
        // reads from the player.
        _posTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _posTimer.Tick += (_, _) => UpdatePosition();
        _posTimer.Start();
        Closed += (_, _) => _posTimer.Stop();

        // Events are collected from all track chunks and flattened into one list ordered by
        // absolute time; each row keeps only the formatted time, not the original track.
        _rows = file.GetTimedEvents()
            .Where(te => te.Event is LyricEvent || te.Event is TextEvent)
            .OrderBy(te => te.Time)
            .Select(te => new LyricRow
            {
                TimeText = FormatTime(te.Time),
                TypeName = te.Event is LyricEvent ? "Lyric" : "Text",
                Text = te.Event is LyricEvent le ? le.Text : ((TextEvent)te.Event).Text
            })
            .ToList();

        GridLyrics.ItemsSource = _rows;

        // The second column is expected to be a combo box; if it is some other column type, the
        // choice list is just not set.
        var typeColumn = GridLyrics.Columns[1] as DataGridComboBoxColumn;
        if (typeColumn != null) typeColumn.ItemsSource = new[] { "Lyric", "Text" };
    }

    /// <summary>
    /// Shows bars and beats 1-based and ticks 0-based, so absolute tick 0 reads "1:1:0"; bar and
    /// beat lengths come from the file's tempo map and time signatures.
    /// </summary>
    private string FormatTime(long ticks)
    {
        var bbt = TimeConverter.ConvertTo<BarBeatTicksTimeSpan>(ticks, _tempoMap);
        return $"{bbt.Bars + 1}:{bbt.Beats + 1}:{bbt.Ticks}";
    }

    /// <summary>
    /// Inverse of FormatTime: accepts "bar:beat" or "bar:beat:ticks" with bar and beat at least 1,
    /// e.g. "3:2" becomes the span (2 bars, 1 beat, 0 ticks) before conversion. Any other shape
    /// leaves ticks at 0 and returns false.
    /// </summary>
    private bool TryParseTime(string text, out long ticks)
    {
        ticks = 0;
        var parts = text.Split(':');
        if (parts.Length is < 2 or > 3) return false;

        if (!long.TryParse(parts[0], out var bar) || bar < 1) return false;
        if (!long.TryParse(parts[1], out var beat) || beat < 1) return false;

        long bbtTicks = 0;
        if (parts.Length == 3)
        {
            if (!long.TryParse(parts[2], out bbtTicks) || bbtTicks < 0) return false;
        }

        var span = new BarBeatTicksTimeSpan(bar - 1, beat - 1, bbtTicks);
        ticks = TimeConverter.ConvertFrom(span, _tempoMap);
        return true;
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var newRow = new LyricRow();

        // A new row is placed right after the selection and copies its time, so it lands at the
        // same position; with no selection it goes to the end with an empty time.
        if (GridLyrics.SelectedItem is LyricRow selected)
        {
            newRow.TimeText = selected.TimeText;
            _rows.Insert(_rows.IndexOf(selected) + 1, newRow);
        }
        else
        {
            _rows.Add(newRow);
        }

        SafeRefresh();
        GridLyrics.SelectedItem = newRow;
        GridLyrics.ScrollIntoView(newRow);
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (GridLyrics.SelectedItem is not LyricRow row) return;
        _rows.Remove(row);
        SafeRefresh();
    }

    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        // Calling the parameterless commit twice finishes the cell edit and then the row edit, so
        // text still being typed is included.
        GridLyrics.CommitEdit();
        GridLyrics.CommitEdit();

        List<TimedEvent> textEvents = new List<TimedEvent>();
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            // Rows with a blank time are dropped without a warning.
            if (string.IsNullOrWhiteSpace(row.TimeText)) continue;

            // A bad time stops Apply before the file is touched; the message gives the 1-based row
            // number.
            if (!TryParseTime(row.TimeText, out var ticks))
            {
                MessageBox.Show($"{Loc.Instance["BadTime"]} {i + 1}: \"{row.TimeText}\"",
                    "MIDI Revoicer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the exact type "Text" makes a text event; every other value, including empty,
            // becomes a lyric.
            MidiEvent midiEvent = row.TypeName == "Text"
                ? new TextEvent(row.Text ?? "")
                : new LyricEvent(row.Text ?? "");
            textEvents.Add(new TimedEvent(midiEvent, ticks));
        }

        // Removes every lyric and text event from all existing tracks, then adds all rows back as
        // one new track sorted by time.
        _file.RemoveTimedEvents(te => te.Event is LyricEvent || te.Event is TextEvent);

        if (textEvents.Count > 0)
        {
            var chunk = textEvents.OrderBy(te => te.Time).ToTrackChunk();
            _file.Chunks.Add(chunk);
        }

        Changed = true;
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void BtnExportLeadsheet_Click(object sender, RoutedEventArgs e)
    {
        GridLyrics.CommitEdit(DataGridEditingUnit.Cell, true);
        GridLyrics.CommitEdit(DataGridEditingUnit.Row, true);

        // The default file name is the song title, or "text" when no title was given, plus ".rtf".
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Loc.Instance["LeadsheetFilter"],
            FileName = (string.IsNullOrEmpty(_songTitle) ? "text" : _songTitle) + ".rtf"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            LeadsheetExporter.Export(_rows, _songTitle, dialog.FileName);
            MessageBox.Show(Loc.Instance["LeadsheetSaved"],
                "MIDI Revoicer", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.Instance["LeadsheetFailed"] + "\n" + ex.Message,
                "MIDI Revoicer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Commit pending edits before refreshing the view (Refresh is not allowed
    // during an edit transaction).
    private void SafeRefresh()
    {
        GridLyrics.CommitEdit(DataGridEditingUnit.Cell, true);
        GridLyrics.CommitEdit(DataGridEditingUnit.Row, true);
        GridLyrics.Items.Refresh();
    }

    private void BtnPaste_Click(object sender, RoutedEventArgs e)
    {
        PasteLyrics();
    }

    private void PasteLyrics()
    {
        if (!Clipboard.ContainsText()) return;
        string clip = Clipboard.GetText();

        int insertAt = _rows.Count;
        if (GridLyrics.SelectedItem is LyricRow selected)
            insertAt = _rows.IndexOf(selected) + 1;

        bool newParagraph = false;
        var newRows = new List<LyricRow>();
        // Each non-empty line becomes syllable rows. Blank lines only mark a paragraph break once
        // some rows exist, so leading blank lines are ignored. Example: "Ahoj svete" gives "/A",
        // "hoj ", "sve", "te ".
        foreach (string rawLine in clip.Replace("\r\n", "\n").Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                if (newRows.Count > 0) newParagraph = true;
                continue;
            }
            // slova rozdeli na slabiky: trailing space = konec slova
            var units = new List<string>();
            var wordEnds = new List<bool>();
            foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var syls = SplitSyllables(word);
                for (int k = 0; k < syls.Count; k++)
                {
                    units.Add(syls[k]);
                    wordEnds.Add(k == syls.Count - 1);   // posledni slabika slova dostane trailing space
                }
            }
            for (int w = 0; w < units.Count; w++)
            {
                // Only the first syllable of a line gets a prefix: "\" after a blank line,
                // otherwise "/".
                string prefix = w == 0 ? (newParagraph ? "\\" : "/") : "";
                newRows.Add(new LyricRow
                {
                    TimeText = "",
                    TypeName = "Lyric",
                    Text = prefix + units[w] + (wordEnds[w] ? " " : "")
                });
                newParagraph = false;
            }
        }

        if (newRows.Count == 0) return;

        _rows.InsertRange(insertAt, newRows);
        SafeRefresh();
        GridLyrics.SelectedItem = newRows[0];
        GridLyrics.ScrollIntoView(newRows[0]);
    }

    private void BtnAssignTime_Click(object sender, RoutedEventArgs e)
    {
        AssignTimeToSelected();
    }

    private void AssignTimeToSelected()
    {
        if (GridLyrics.SelectedItem is not LyricRow row) return;
        // Moving to the next row afterwards lets repeated F5 presses during playback time
        // successive syllables.
        row.TimeText = FormatTime(CurrentTicks());
        SafeRefresh();

        int idx = _rows.IndexOf(row);
        if (idx >= 0 && idx + 1 < _rows.Count)
        {
            GridLyrics.SelectedItem = _rows[idx + 1];
            GridLyrics.ScrollIntoView(_rows[idx + 1]);
        }
    }

    // Slabikovani: kazda skupina samohlasek je jadro slabiky,
    // slabikotvorne l/r (bez samohlasky pred i za) tvori vlastni jadro.
    internal static List<string> SplitSyllables(string word)
    {
        // Words of one or two characters are never split.
        if (word.Length <= 2) return new List<string> { word };

        const string vowels = "aáeéěiíoóuúůyýAÁEÉĚIÍOÓUÚŮYÝ";

        var starts = new List<int>();
        for (int i = 0; i < word.Length; i++)
        {
            char c = word[i];
            // A run of adjacent vowels counts as one nucleus, so "auto" gives starts 0 and 3 and
            // splits into "au", "to".
            if (vowels.Contains(c))
            {
                starts.Add(i);
                while (i + 1 < word.Length && vowels.Contains(word[i + 1])) i++;   // dvojhlásky dohromady
                continue;
            }
            // An l or r between consonants opens a nucleus unless it directly follows the previous
            // start. Example: "krtek" gets starts 1 and 3 and splits into "kr", "tek".
            if (c is 'L' or 'R' or 'l' or 'r' &&
                (i == 0 || !vowels.Contains(word[i - 1])) &&
                (i + 1 >= word.Length || !vowels.Contains(word[i + 1])))
            {
                // slabikotvorne l/r zacina novou slabiku
                if (starts.Count == 0 || starts[^1] < i - 1) starts.Add(i);
            }
        }

        // With no nucleus, or only one, the word stays whole.
        if (starts.Count <= 1) return new List<string> { word };

        var result = new List<string>();
        int cut = 0;
        for (int s = 0; s < starts.Count - 1; s++)
        {
            // Each cut goes before the last character ahead of the next nucleus, so one consonant
            // begins the next syllable; the check below moves the cut back one when that character
            // is an "h" after a "c".
            int split = starts[s + 1] - 1;   // souhlaska pred dalsim jadrem
            // 'ch' zustava pohromade
            if (split - 1 > starts[s] && char.ToLowerInvariant(word[split]) == 'h' && char.ToLowerInvariant(word[split - 1]) == 'c')
                split--;
            // A cut is never placed at or before the current nucleus start, so each syllable keeps
            // at least one character.
            if (split <= starts[s]) split = starts[s] + 1;
            result.Add(word.Substring(cut, split - cut));
            cut = split;
        }
        result.Add(word.Substring(cut));
        return result;
    }

    private void BtnShiftBack_Click(object sender, RoutedEventArgs e) => ShiftSelected(-1);
    private void BtnShiftFwd_Click(object sender, RoutedEventArgs e) => ShiftSelected(1);

    private void ShiftSelected(int beats)
    {
        // With nothing selected, every row is shifted.
        var targets = GridLyrics.SelectedItems.Cast<LyricRow>().ToList();
        if (targets.Count == 0) targets = _rows;

        // One step is a quarter note from the file's ticks per quarter note, or 480 ticks when the
        // division is not of that kind; it does not follow the time signature's beat.
        long ticksPerBeat = (_file.TimeDivision as TicksPerQuarterNoteTimeDivision)?.TicksPerQuarterNote ?? 480;

        foreach (var row in targets)
        {
            if (!TryParseTime(row.TimeText, out var ticks)) continue;
            // Times are clamped at 0, so shifting "1:1:0" back leaves it at "1:1:0"; rows whose
            // time does not parse are left as they are.
            long shifted = Math.Max(0, ticks + beats * ticksPerBeat);
            row.TimeText = FormatTime(shifted);
        }

        SafeRefresh();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V is intercepted only outside a text box being edited, so normal paste still works
        // inside a cell; F5 acts even during an edit.
        bool inCell = GridLyrics.CurrentCell.IsValid && Keyboard.FocusedElement is TextBox;

        if (e.Key == Key.F5)
        {
            AssignTimeToSelected();
            e.Handled = true;
        }
        else if (!inCell && e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            PasteLyrics();
            e.Handled = true;
        }
    }

    private long CurrentTicks()
    {
        // Converts the player's wall-clock position to ticks through the tempo map, so tempo
        // changes are taken into account.
        return TimeConverter.ConvertFrom(new MetricTimeSpan(_player.CurrentTime), _tempoMap);
    }

    private void UpdatePosition()
    {
        long ticks = CurrentTicks();
        var pos = _player.CurrentTime;
        var bbt = TimeConverter.ConvertTo<BarBeatTicksTimeSpan>(ticks, _tempoMap);

        // Shows minutes:seconds and the same bar:beat:tick form as the rows, and swaps the button
        // icon to match play state.
        TxtEditorPos.Text = $"{(int)pos.TotalMinutes:00}:{pos.Seconds:00}  |  {bbt.Bars + 1}:{bbt.Beats + 1}:{bbt.Ticks}";
        BtnPlayPause.Icon = new SymbolIcon { Symbol = _player.IsPlaying ? SymbolRegular.Pause24 : SymbolRegular.Play24 };
        UpdateKaraokeHighlight(ticks);
    }

    private void UpdateKaraokeHighlight(long currentTicks)
    {
        LyricRow? current = null;
        // Walks rows in list order and keeps the last parsed time at or before the position,
        // stopping at the first later time. Rows with an unparsable time are skipped.
        foreach (var row in _rows)
        {
            if (!TryParseTime(row.TimeText, out var t)) continue;
            if (t > currentTicks) break;
            current = row;
        }

        if (ReferenceEquals(current, _currentRow)) return;

        if (_currentRow != null) _currentRow.IsCurrent = false;
        _currentRow = current;
        if (_currentRow != null)
        {
            _currentRow.IsCurrent = true;
            // Auto-scroll only happens while playing and while the grid has no keyboard focus, so
            // it does not pull the view away from a row being edited.
            if (_player.IsPlaying && !GridLyrics.IsKeyboardFocusWithin)
                GridLyrics.ScrollIntoView(_currentRow);
        }
    }

    private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_player.IsPlaying) _player.Stop();
        else _player.Start();
        UpdatePosition();
    }

    private void BtnInsertAtPos_Click(object sender, RoutedEventArgs e)
    {
        // The new row goes before the first row whose time is strictly later than the position;
        // rows without a parsable time are passed over, and with no later row it is appended.
        string timeText = FormatTime(CurrentTicks());

        var row = new LyricRow { TimeText = timeText };

        int insertAt = _rows.Count;
        for (int i = 0; i < _rows.Count; i++)
        {
            if (TryParseTime(_rows[i].TimeText, out var rowTicks) &&
                TryParseTime(timeText, out var atTicks) && rowTicks > atTicks)
            {
                insertAt = i;
                break;
            }
        }

        _rows.Insert(insertAt, row);
        SafeRefresh();

        GridLyrics.SelectedItem = row;
        GridLyrics.ScrollIntoView(row);
        // Puts the third column of the new row into edit mode so typing can start at once.
        GridLyrics.CurrentCell = new DataGridCellInfo(row, GridLyrics.Columns[2]);
        GridLyrics.BeginEdit();
    }
}
