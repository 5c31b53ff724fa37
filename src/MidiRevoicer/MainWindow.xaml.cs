/*
 * Loads a MIDI file into sixteen per-channel rows, proposes replacement sounds for each channel
 * from a JSON sound database, plays the song through a chosen output port and exports the result.
 * The player is built over the same _rows array the channel list shows, so a row edited in the UI
 * is the row the player and exporter read, and Row_PropertyChanged forwards volume, pan, mute and
 * solo changes to the player. Player events arrive off the UI thread and are queued onto the
 * dispatcher. A 100 ms timer polls the player for position and play state and decays the channel
 * meters. OpenFile resets every row from the file's channel events, and mapping, export and song
 * info work on what it leaves.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using Melanchall.DryWetMidi.Multimedia;
using Microsoft.Win32;
using Pa5xMapping;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace MidiRevoicer;

/// <summary>Hlavní okno: otevře skladbu, namapuje její kanály na zvuky Pa5X, přehraje ji a vyexportuje.</summary>
public partial class MainWindow : FluentWindow
{
    /// <summary>Kódování textů a karaoke v MIDI souborech (čeština: Windows-1250).</summary>
    public static readonly Encoding MidiTextEncoding = CreateMidiTextEncoding();

    /// <summary>
    /// Index equals MIDI channel 0–15, which OnChannelActivity relies on when it indexes
    /// _rows[channel].
    /// </summary>
    private readonly ChannelRow[] _rows = Enumerable.Range(0, 16).Select(channel => new ChannelRow(channel)).ToArray();
    /// <summary>
    /// Passed by reference to PlaylistWindow, so edits there are what OnPlaybackFinished searches
    /// when it advances.
    /// </summary>
    private readonly ObservableCollection<QueueItem> _queue = new();
    private readonly PlayerService _player;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Left null when the database file is missing, because the constructor returns before
    /// assigning them and the window closes on Loaded.
    /// </summary>
    private SoundDatabase _db = null!;
    private RevoiceEngine _engine = null!;
    private MidiFile? _file;
    private TempoMap? _tempoMap;
    private string? _filePath;
    private bool _autoAdvance;
    /// <summary>
    /// Set while RefreshPorts fills the combo box, so the programmatic selection does not overwrite
    /// the saved port name.
    /// </summary>
    private bool _refreshingPorts;
    /// <summary>
    /// Set around programmatic slider changes so that SliderPosition_ValueChanged seeks only on
    /// user moves.
    /// </summary>
    private bool _updatingPosition;
    /// <summary>
    /// Last play state drawn on the button, so the icon is rebuilt only when the state changes.
    /// </summary>
    private bool _showsPlaying;
    /// <summary>
    /// One song info window at a time; its Closed handler resets this to null.
    /// </summary>
    private SongInfoWindow? _songInfo;

    public MainWindow()
    {
        // Created before InitializeComponent so handlers wired in XAML find a player if they fire
        // while initial values are set.
        _player = new PlayerService(_rows);
        InitializeComponent();

        // A missing or unparsable saved language leaves the current language unchanged.
        if (RecentFiles.LoadSettings().TryGetValue("Language", out var saved) && Enum.TryParse<AppLanguage>(saved, out var language))
            Loc.Instance.SetLanguage(language);

        // InvokeAsync queues the handler on the UI thread without blocking the thread that raised
        // the event.
        _player.ChannelActivity += (channel, velocity) => Dispatcher.InvokeAsync(() => OnChannelActivity(channel, velocity));
        _player.PlaybackFinished += () => Dispatcher.InvokeAsync(OnPlaybackFinished);
        _player.PortLost += () => Dispatcher.InvokeAsync(OnPortLost);
        Closed += (_, _) =>
        {
            _timer.Stop();
            _player.Dispose();
        };

        // Without the database the rest of the setup is skipped, and Close is deferred to Loaded,
        // after the window has been shown.
        var dbPath = Path.Combine(AppContext.BaseDirectory, "pa5x_sounds.json");
        if (!File.Exists(dbPath))
        {
            ShowMessage(Loc.Instance["DbMissing"], MessageBoxImage.Error);
            Loaded += (_, _) => Close();
            return;
        }
        _db = SoundDatabase.Load(dbPath);
        _engine = new RevoiceEngine(_db);

        foreach (var row in _rows) row.PropertyChanged += Row_PropertyChanged;
        ListChannels.ItemsSource = _rows;
        // Selects the boxed zero entry; CmbTranspose_SelectionChanged casts the selection back to
        // int and sets the global transpose.
        CmbTranspose.SelectedItem = 0;
        RefreshPorts();
        UpdateTexts();
        _timer.Tick += (_, _) => Timer_Tick();
        _timer.Start();
    }

    private static Encoding CreateMidiTextEncoding()
    {
        // Code page 1250 is only available after this provider is registered; the static field
        // initializer runs this before any file is read.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1250);
    }

    /// <summary>
    /// Index 1 selects Rich; any other index, including -1 for no selection, selects Safe.
    /// </summary>
    private RevoiceMode Mode => CmbMode.SelectedIndex == 1 ? RevoiceMode.Rich : RevoiceMode.Safe;

    private static void ShowMessage(string text, MessageBoxImage image) =>
        MessageBox.Show(text, "MIDI Revoicer", MessageBoxButton.OK, image);

    /// <summary>Texty, které nejdou vázat na Loc: název souboru a popisek A/B podle stavu.</summary>
    private void UpdateTexts()
    {
        TxtFileName.Text = _filePath is null ? Loc.Instance["NoFile"] : Path.GetFileName(_filePath);
        BtnAb.ToolTip = Loc.Instance[_player.BypassMapping ? "AbOriginal" : "AbMapped"];
    }

    // Soubor

    private void BtnOpen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Loc.Instance["MidiFilter"] };
        if (dialog.ShowDialog(this) == true) OpenFile(dialog.FileName);
    }

    /// <summary>
    /// Returns whether the song loaded, so the playlist and auto-advance start playback only on
    /// success.
    /// </summary>
    private bool OpenFile(string path)
    {
        MidiFile file;
        try
        {
            file = MidiFile.Read(path, new ReadingSettings { TextEncoding = MidiTextEncoding });
        }
        catch (Exception ex)
        {
            // A file that exists but fails to parse stays in the recent list; only a vanished file
            // is removed.
            if (!File.Exists(path)) RecentFiles.Remove(path);
            ShowMessage($"{Loc.Instance["LoadError"]}\n{ex.Message}", MessageBoxImage.Warning);
            return false;
        }

        // Playback stops before the song state is replaced, so the old song does not keep playing
        // while the rows are reset.
        _player.Stop();
        _file = file;
        _filePath = path;
        _tempoMap = file.GetTempoMap();
        var events = file.GetTimedEvents().ToList();
        foreach (var row in _rows)
        {
            var channelEvents = events.Where(te => te.Event is ChannelEvent ce && ce.Channel == row.Channel).ToList();
            // Value of the channel's first controller with this number, or null. With a first CC7
            // of 90 the volume starts at 90; with no CC7 it starts at 100, and with no CC10 the
            // pan starts at 64.
            double? FirstControlValue(int control) => channelEvents.Select(te => te.Event).OfType<ControlChangeEvent>()
                .Where(cc => cc.ControlNumber == control).Select(cc => (double?)cc.ControlValue).FirstOrDefault();

            // Mappings and per-channel settings from the previous song are dropped before the new
            // values are set.
            ClearMapping(row);
            row.Transpose = 0;
            row.IsMuted = false;
            row.IsSolo = false;
            row.InitVolumePan(FirstControlValue(7) ?? 100, FirstControlValue(10) ?? 64);
            // First program change on the channel, or -1 when there is none; MakeCandidates offers
            // no candidates for a melodic channel with -1.
            row.OriginalProgram = channelEvents.Select(te => te.Event).OfType<ProgramChangeEvent>()
                .Select(pc => (int)pc.ProgramNumber).DefaultIfEmpty(-1).First();
            row.NoteTicks.Clear();
            // A note-on with velocity 0 acts as a note-off, so it is not counted as a played note.
            row.NoteTicks.AddRange(channelEvents.Where(te => te.Event is NoteOnEvent on && on.Velocity > 0).Select(te => te.Time));
            // A channel with controllers but no sounding notes counts as empty and is skipped by
            // auto-revoice and song info.
            row.HasData = row.NoteTicks.Count > 0;
            row.RaiseTextsChanged();
        }

        _player.LoadFile(file);
        // The slider is in percent, so 100 gives speed 1.0 and 80 gives 0.8.
        _player.Speed = SliderTempo.Value / 100;
        // The guard keeps the reset to zero from seeking the freshly loaded player.
        _updatingPosition = true;
        SliderPosition.Value = 0;
        SliderPosition.Maximum = _player.Duration.TotalSeconds;
        _updatingPosition = false;
        RecentFiles.Add(path);
        UpdateTexts();
        return true;
    }

    private void BtnRecent_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = BtnRecent };
        var recent = RecentFiles.Load();
        foreach (var path in recent)
        {
            // WPF treats a single underscore in a menu header as an access-key marker, so
            // underscores are doubled to show them literally.
            var item = new MenuItem { Header = path.Replace("_", "__") };
            item.Click += (_, _) => OpenFile(path);
            menu.Items.Add(item);
        }
        if (recent.Count == 0) menu.Items.Add(new MenuItem { Header = Loc.Instance["RecentEmpty"], IsEnabled = false });
        menu.IsOpen = true;
    }

    private void BtnPlaylist_Click(object sender, RoutedEventArgs e)
    {
        // The first callback starts playback only when the file opened; the second stores the
        // playlist's auto-advance switch.
        new PlaylistWindow(_queue, _autoAdvance, path => { if (OpenFile(path)) _player.Start(); }, on => _autoAdvance = on)
        {
            Owner = this,
            Title = Loc.Instance["PlaylistTitle"],
        }.Show();
    }

    private void OnPlaybackFinished()
    {
        // Rewinds first, so a later Play starts from the beginning even when auto-advance is off.
        _player.MoveTo(TimeSpan.Zero);
        if (!_autoAdvance) return;
        // The current song is found case-insensitively by full path; if it is not in the queue or
        // is the last item, playback does not advance.
        int current = _queue.ToList().FindIndex(q => string.Equals(q.FullPath, _filePath, StringComparison.OrdinalIgnoreCase));
        if (current >= 0 && current + 1 < _queue.Count && OpenFile(_queue[current + 1].FullPath)) _player.Start();
    }

    // Výstupní port

    private void RefreshPorts()
    {
        var devices = PlayerService.GetOutputDevices();
        var saved = RecentFiles.LoadPort();
        _refreshingPorts = true;
        CmbPort.ItemsSource = devices;
        // Prefers the saved port by exact name, then the first device; with no devices the
        // selection is null.
        CmbPort.SelectedItem = devices.FirstOrDefault(d => d.Name == saved) ?? devices.FirstOrDefault();
        _refreshingPorts = false;
    }

    private void BtnRefreshPorts_Click(object sender, RoutedEventArgs e) => RefreshPorts();

    private void CmbPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, for example while the device list is replaced, is ignored.
        if (CmbPort.SelectedItem is not OutputDevice device) return;
        _player.SetDevice(device);
        _player.Speed = SliderTempo.Value / 100;
        if (!_refreshingPorts) RecentFiles.SavePort(device.Name);
    }

    private void OnPortLost()
    {
        _player.Stop();
        ShowMessage(Loc.Instance["PortLostMsg"], MessageBoxImage.Warning);
        RefreshPorts();
    }

    // Přehrávání

    private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_player.IsPlaying) _player.Stop();
        else _player.Start();
    }

    private void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        _player.Stop();
        _player.MoveTo(TimeSpan.Zero);
    }

    private void BtnPanic_Click(object sender, RoutedEventArgs e) => _player.Panic();

    private void ChkSuppressFx_Click(object sender, RoutedEventArgs e) =>
        _player.SuppressEffects = ((CheckBox)sender).IsChecked == true;

    private void SliderPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_updatingPosition) _player.MoveTo(TimeSpan.FromSeconds(e.NewValue));
    }

    private void SliderTempo_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) =>
        _player.Speed = e.NewValue / 100;

    private void CmbTranspose_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _player.GlobalTranspose = (int)CmbTranspose.SelectedItem;

    private void BtnAb_Click(object sender, RoutedEventArgs e)
    {
        _player.SetBypassMapping(!_player.BypassMapping, _rows);
        UpdateTexts();
    }

    /// <summary>Pozice, ikona Play/Pause a doznívání měřidel.</summary>
    private void Timer_Tick()
    {
        var time = _player.CurrentTime;
        // While the user holds the slider, its value is not overwritten, so dragging is not fought
        // by the timer.
        if (!SliderPosition.IsMouseCaptureWithin)
        {
            _updatingPosition = true;
            SliderPosition.Value = time.TotalSeconds;
            _updatingPosition = false;
        }
        if (_tempoMap is not null)
        {
            // Elapsed time is turned into ticks through the tempo map and then into bars and
            // beats, which count from zero; at 0 s the text reads "00:00 | 1:1".
            var bbt = TimeConverter.ConvertTo<BarBeatTicksTimeSpan>(
                TimeConverter.ConvertFrom(new MetricTimeSpan(time), _tempoMap), _tempoMap);
            // Minutes come from the truncated total, so 75 s shows 01:15.
            TxtPosition.Text = $"{(int)time.TotalMinutes:00}:{time.Seconds:00} | {bbt.Bars + 1}:{bbt.Beats + 1}";
        }
        if (_showsPlaying != _player.IsPlaying)
        {
            _showsPlaying = _player.IsPlaying;
            BtnPlayPause.Icon = new SymbolIcon { Symbol = _showsPlaying ? SymbolRegular.Pause24 : SymbolRegular.Play24 };
        }
        foreach (var row in _rows)
        {
            // The meter drops by 8 each 100 ms tick, so a full 127 reaches 0 after 16 ticks, about
            // 1.6 s.
            if (row.MeterLevel > 0) row.MeterLevel = Math.Max(0, row.MeterLevel - 8);
            // A channel stays marked active for 300 ms after its last note.
            if (row.IsActive && DateTime.UtcNow - row.LastActivityUtc > TimeSpan.FromMilliseconds(300)) row.IsActive = false;
        }
    }

    private void OnChannelActivity(int channel, int velocity)
    {
        var row = _rows[channel];
        // Velocity is scaled by channel volume and capped at 127; velocity 100 at volume 64 gives
        // about 50.
        row.MeterLevel = Math.Min(127, velocity * row.Volume / 127);
        row.IsActive = true;
        row.LastActivityUtc = DateTime.UtcNow;
    }

    // Mapování

    private IReadOnlyList<RevoiceCandidate>? MakeCandidates(ChannelRow row)
    {
        // Drum channels always get kit candidates, with a missing program (-1) treated as program
        // 0.
        if (row.IsDrums) return _engine.GetDrumCandidates(Math.Max(row.OriginalProgram, 0));
        // User rules are applied to the engine's list for the current mode; a melodic channel
        // without a program change gets null and so has nothing to offer.
        return row.OriginalProgram < 0
            ? null
            : UserRules.Apply(row.OriginalProgram, _engine.GetCandidates(row.OriginalProgram, Mode), _db);
    }

    /// <summary>
    /// CandidateIndex -1 marks that no suggestion is selected, which StepSuggestion uses to pick
    /// the first or last candidate.
    /// </summary>
    private static void ClearMapping(ChannelRow row)
    {
        row.MappedSound = null;
        row.Source = MappingSource.None;
        row.Candidates = null;
        row.CandidateIndex = -1;
    }

    /// <summary>
    /// Every channel with notes gets its first candidate, and the list is kept so the previous and
    /// next buttons can step through it from there.
    /// </summary>
    private void BtnAutoRevoice_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows.Where(r => r.HasData))
        {
            // A channel with no candidates keeps its current mapping.
            if (MakeCandidates(row) is not { Count: > 0 } candidates) continue;
            row.Candidates = candidates;
            row.CandidateIndex = 0;
            row.MappedSound = candidates[0].Sound;
            row.Source = MappingSource.Auto;
        }
        // The setup messages are sent once for all channels after the loop.
        _player.SendSetupEvents();
    }

    private void BtnResetMapping_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows) ClearMapping(row);
        _player.SendSetupEvents();
    }

    private void BtnPrevSuggestion_Click(object sender, RoutedEventArgs e) => StepSuggestion(sender, -1);

    private void BtnNextSuggestion_Click(object sender, RoutedEventArgs e) => StepSuggestion(sender, 1);

    /// <summary>
    /// Candidates are built on first use and cached on the row, and the index wraps. With 5
    /// candidates, stepping back from -1 gives 4, back from 0 gives (0 - 1 + 5) % 5 = 4, and
    /// forward from 4 gives 0.
    /// </summary>
    private void StepSuggestion(object sender, int step)
    {
        // The button's DataContext is the channel row of its list item; any other context is
        // ignored.
        if (((FrameworkElement)sender).DataContext is not ChannelRow row) return;
        row.Candidates ??= MakeCandidates(row);
        if (row.Candidates is not { Count: > 0 } candidates) return;
        row.CandidateIndex = row.CandidateIndex < 0
            ? (step > 0 ? 0 : candidates.Count - 1)
            : (row.CandidateIndex + step + candidates.Count) % candidates.Count;
        row.MappedSound = candidates[row.CandidateIndex].Sound;
        row.Source = MappingSource.Auto;
        _player.SendMapping(row);
    }

    private void BtnPick_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not ChannelRow row) return;
        row.IsEditing = true;
        // The picker opens on the drum category for drums, on the program's block category
        // otherwise (program 26 falls in the block from 24, "Factory/Guitar"), or on no category
        // when there is no program.
        var category = row.IsDrums ? "GM/XG/Drum"
            : row.OriginalProgram >= 0 ? GmReference.GetFactoryCategory(row.OriginalProgram) : null;
        var picker = new SoundPickerWindow(_db, row.MappedSound, category, _player, row.Channel, row.IsDrums)
        {
            Owner = this,
            Title = Loc.Instance["PickerTitle"],
        };
        if (picker.ShowDialog() == true && picker.SelectedSound is { } sound)
        {
            row.MappedSound = sound;
            row.Source = MappingSource.Manual;
            // The manual choice is stored as a user rule for this program, so later candidate
            // lists for it start with this sound; drums and channels without a program are not
            // stored.
            if (row.OriginalProgram >= 0 && !row.IsDrums) UserRules.Set(row.OriginalProgram, sound);
            _player.SendMapping(row);
        }
        // Reset whether the picker was confirmed or cancelled.
        row.IsEditing = false;
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var row = (ChannelRow)sender!;
        switch (e.PropertyName)
        {
            case nameof(ChannelRow.Volume):
                _player.SendVolume(row);
                break;
            case nameof(ChannelRow.Pan):
                _player.SendPan(row);
                break;
            // Mute and solo both change which channels must be silent, so either one has the
            // player recompute all channels.
            case nameof(ChannelRow.IsMuted) or nameof(ChannelRow.IsSolo):
                _player.SilenceMutedChannels();
                break;
        }
    }

    // Export a texty

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        if (_file is null || _filePath is null) return;
        // A .kar source preselects the second filter entry in the save dialog.
        bool karaoke = Path.GetExtension(_filePath).Equals(".kar", StringComparison.OrdinalIgnoreCase);
        var dialog = new SaveFileDialog
        {
            Filter = Loc.Instance["MidiSaveFilter"],
            FilterIndex = karaoke ? 2 : 1,
            FileName = Path.GetFileName(_filePath),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The current rows, global transpose and effect suppression are passed in, so the
            // exported file follows the settings in use.
            ExportService.Export(_file, _rows, dialog.FileName, _player.GlobalTranspose, _player.SuppressEffects);
            ShowMessage(Loc.Instance["ExportDone"], MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowMessage($"{Loc.Instance["ExportFailed"]}\n{ex.Message}", MessageBoxImage.Error);
        }
    }

    private void BtnLyrics_Click(object sender, RoutedEventArgs e)
    {
        if (_file is null) return;
        // With no file path the title falls back to an empty string.
        var editor = new LyricsEditorWindow(_file, _player, Path.GetFileNameWithoutExtension(_filePath) ?? "")
        {
            Owner = this,
            Title = Loc.Instance["LyricsTitle"],
        };
        editor.ShowDialog();
        if (!editor.Changed) return;
        // The editor changes _file in place, so the player reloads it and gets the slider's speed
        // again.
        _player.LoadFile(_file);
        _player.Speed = SliderTempo.Value / 100;
    }

    // Další, nápověda, jazyk

    private void BtnMore_Click(object sender, RoutedEventArgs e)
    {
        BtnMore.ContextMenu.PlacementTarget = BtnMore;
        BtnMore.ContextMenu.IsOpen = true;
    }

    private void MenuSongInfo_Click(object sender, RoutedEventArgs e)
    {
        if (_file is null || _tempoMap is null) return;
        var loc = Loc.Instance;
        var events = _file.GetTimedEvents().ToList();
        var tempos = events.Select(te => te.Event).OfType<SetTempoEvent>().ToList();
        var signatures = events.Select(te => te.Event).OfType<TimeSignatureEvent>().ToList();
        // The end is the time of the last event; a partial last bar is counted, so an end at
        // 12:0:0 gives 12 bars and one at 12:2:0 gives 13. With no events it gives 0.
        var end = TimeConverter.ConvertTo<BarBeatTicksTimeSpan>(events.LastOrDefault()?.Time ?? 0, _tempoMap);
        long bars = end.Bars + (end.Beats + end.Ticks > 0 ? 1 : 0);
        // Tempo is stored in microseconds per quarter note; with no tempo event the default 500000
        // gives 120 BPM, and 600000 would give 100.
        double bpm = 60_000_000.0 / (tempos.FirstOrDefault()?.MicrosecondsPerQuarterNote ?? 500_000);
        var signature = signatures.FirstOrDefault() is { } first ? $"{first.Numerator}/{first.Denominator}" : "4/4";
        var duration = _player.Duration;
        var lines = new[]
        {
            $"{loc["InfoDuration"]}: {(int)duration.TotalMinutes}:{duration.Seconds:00} ({bars} {loc["InfoBars"]})",
            $"{loc["InfoTempo"]}: {bpm:0.#} BPM ({Math.Max(tempos.Count - 1, 0)} {loc["InfoTempoChanges"]})",
            $"{loc["InfoTimeSignature"]}: {signature} ({Math.Max(signatures.Count - 1, 0)} {loc["InfoSigChanges"]})",
            $"{loc["InfoChannels"]}: {string.Join(", ", _rows.Where(r => r.HasData).Select(r => r.ChannelDisplay))}",
            $"{loc["InfoNotes"]}: {_rows.Sum(r => r.NoteTicks.Count)}",
        };

        // An open info window is reused and refreshed instead of opening a second one.
        if (_songInfo is null)
        {
            _songInfo = new SongInfoWindow { Owner = this };
            _songInfo.Closed += (_, _) => _songInfo = null;
        }
        _songInfo.Title = loc["InfoTitle"];
        _songInfo.UpdateContent(Path.GetFileName(_filePath!), lines);
        _songInfo.PositionNearOwner();
        _songInfo.Show();
    }

    private void MenuBackupSave_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = Loc.Instance["BackupFilter"], FileName = "MidiRevoicer.zip" };
        if (dialog.ShowDialog(this) == true) RunBackup(() => BackupService.Export(dialog.FileName), "BackupSaved");
    }

    private void MenuBackupLoad_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Loc.Instance["BackupFilter"] };
        if (dialog.ShowDialog(this) == true) RunBackup(() => BackupService.Import(dialog.FileName), "BackupRestored");
    }

    /// <summary>
    /// Shows the message under doneKey on success, or the failure text with the exception message.
    /// </summary>
    private static void RunBackup(Action backup, string doneKey)
    {
        try
        {
            backup();
            ShowMessage(Loc.Instance[doneKey], MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowMessage($"{Loc.Instance["BackupFailed"]}\n{ex.Message}", MessageBoxImage.Error);
        }
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e) => new HelpWindow { Owner = this }.Show();

    private void BtnLanguage_Click(object sender, RoutedEventArgs e)
    {
        // Switches between the two languages and saves the choice into the settings dictionary,
        // keeping any other keys.
        var language = Loc.Instance.Language == AppLanguage.Czech ? AppLanguage.English : AppLanguage.Czech;
        Loc.Instance.SetLanguage(language);
        var settings = RecentFiles.LoadSettings();
        settings["Language"] = language.ToString();
        RecentFiles.SaveSettings(settings);
        // Rows raise their text change so their language-dependent labels refresh.
        foreach (var row in _rows) row.RaiseTextsChanged();
        UpdateTexts();
    }
}
