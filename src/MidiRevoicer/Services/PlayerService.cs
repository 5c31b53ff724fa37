/*
 * Plays a loaded MIDI file to a chosen output device and rewrites it per channel from the shared
 * ChannelRow array. The note callback applies mute, solo and transpose. The event filter drops
 * bank, program, volume, pan and effect messages that a row overrides. SendSetupEvents pushes the
 * rows' own sound, volume and pan, and it runs again on start, on a seek while running, on panic,
 * when bypass is turned off, and shortly after a reset SysEx. A playback object exists only while
 * both a file and a device are set, and LoadFile or SetDevice rebuild it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using Melanchall.DryWetMidi.Multimedia;
using Pa5xMapping;

namespace MidiRevoicer;

/// <summary>
/// Playback engine. NoteCallback/EventCallback run on DryWetMidi's playback thread,
/// so all MIDI sends go through TrySend, which reports a lost port instead of throwing.
/// </summary>
public sealed class PlayerService : IDisposable
{
    /// <summary>
    /// Owned by this service: it is disposed when replaced in SetDevice and in Dispose.
    /// </summary>
    private OutputDevice? _device;
    private Playback? _playback;
    private MidiFile? _file;
    /// <summary>
    /// The callbacks index this directly by MIDI channel, while the send methods use row.Channel,
    /// so row i must describe channel i and cover every channel the file uses.
    /// </summary>
    private readonly ChannelRow[] _rows;

    /// <summary>
    /// Raised on the playback thread with the channel and the loudest velocity among notes starting
    /// together.
    /// </summary>
    public event Action<int, int>? ChannelActivity;
    public event Action? PlaybackFinished;
    public event Action? PortLost;

    /// <summary>
    /// Any exception from the action is swallowed and reported as PortLost, so a failing send never
    /// propagates to UI or playback-thread callers.
    /// </summary>
    private void TrySend(Action action)
    {
        try { action(); }
        catch (Exception) { PortLost?.Invoke(); }
    }

    public bool IsPlaying => _playback?.IsRunning ?? false;
    public TimeSpan Duration { get; private set; }

    public PlayerService(ChannelRow[] rows) => _rows = rows;

    public static IReadOnlyList<OutputDevice> GetOutputDevices() => OutputDevice.GetAll().ToList();

    /// <summary>
    /// Position and running state are read before the old playback is disposed, so the new device
    /// resumes at the same point; Start then resends setup to the new device.
    /// </summary>
    public void SetDevice(OutputDevice device)
    {
        bool wasPlaying = IsPlaying;
        var pos = CurrentTime;

        DisposePlayback();
        _device?.Dispose();
        _device = device;

        if (_file is not null)
        {
            BuildPlayback();
            MoveTo(pos);
            if (wasPlaying) Start();
        }
    }

    /// <summary>
    /// Playback is built only when a device is already chosen; otherwise SetDevice builds it later.
    /// SoftReset returns early when there is no device.
    /// </summary>
    public void LoadFile(MidiFile file)
    {
        DisposePlayback();
        _file = file;
        Duration = file.GetDuration<MetricTimeSpan>();

        if (_device is not null)
            BuildPlayback();
        SoftReset();
    }

    /// <summary>
    /// On all 16 channels this sends all notes off (123), all sound off (120), reset controllers
    /// (121) and zeroes reverb (91) and chorus (93).
    /// </summary>
    public void SoftReset()
    {
        TrySend(() =>
        {
            if (_device is null) return;
            for (byte ch = 0; ch < 16; ch++)
            {
                var channel = (FourBitNumber)ch;
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)123, (SevenBitNumber)0) { Channel = channel });
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)120, (SevenBitNumber)0) { Channel = channel });
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)121, (SevenBitNumber)0) { Channel = channel });
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)91, (SevenBitNumber)0) { Channel = channel });
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)93, (SevenBitNumber)0) { Channel = channel });
            }
        });
    }

    /// <summary>
    /// Same channel reset as SoftReset, then setup is reapplied so mapped sounds, volume and pan
    /// survive the panic.
    /// </summary>
    public void Panic()
    {
        TrySend(() =>
        {
            if (_device is null) return;
            for (byte ch = 0; ch < 16; ch++)
            {
                var channel = (FourBitNumber)ch;
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)123, (SevenBitNumber)0) { Channel = channel });
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)120, (SevenBitNumber)0) { Channel = channel });
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)121, (SevenBitNumber)0) { Channel = channel });
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)91, (SevenBitNumber)0) { Channel = channel });
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)93, (SevenBitNumber)0) { Channel = channel });
            }
        });
        SendSetupEvents();
    }

    /// <summary>
    /// Requires both _file and _device to be non-null. Program and controller tracking are turned
    /// off, so a seek does not restore them; MoveTo and Start resend setup instead.
    /// </summary>
    private void BuildPlayback()
    {
        _playback = _file!.GetPlayback(_device!);
        _playback.EventCallback = FilterEvent;
        _playback.TrackProgram = false;
        _playback.TrackControlValue = false;
        _playback.NoteCallback = (noteData, _, _, _) =>
        {
            var row = _rows[noteData.Channel];
            // Solo state is recomputed for every note, so mute and solo changes apply to the next
            // note played.
            bool anySolo = _rows.Any(r => r.IsSolo);
            if (row.IsMuted || (anySolo && !row.IsSolo))
                return null;

            // Drum rows are never transposed. For example, note 120 with global +5 and row +10
            // gives 135, which is clamped to 127.
            int transpose = row.IsDrums ? 0 : GlobalTranspose + row.Transpose;
            if (transpose == 0)
                return noteData;

            return new NotePlaybackData(
                (SevenBitNumber)Math.Clamp(noteData.NoteNumber + transpose, 0, 127),
                noteData.Velocity,
                noteData.OffVelocity,
                noteData.Channel);
        };
        _playback.NotesPlaybackStarted += (_, e) =>
        {
            // Null notes are skipped, and one activity event is raised per channel.
            foreach (var grp in (e.Notes ?? Enumerable.Empty<Note>()).Where(n => n is not null).GroupBy(n => (int)n.Channel))
                ChannelActivity?.Invoke(grp.Key, grp.Max(n => (int)n.Velocity));
        };
        _playback.Finished += (_, _) => PlaybackFinished?.Invoke();
    }

    // Called on playback thread for every event. Return null to drop.
    private MidiEvent? FilterEvent(MidiEvent midiEvent, long rawTime, TimeSpan playbackTime)
    {
        // A reset SysEx clears part setup — re-apply ours right after
        if (midiEvent is SysExEvent sysEx && MidiResets.IsResetSysEx(sysEx))
        {
            // Setup is reapplied only if some row maps a sound or overrides volume or pan. The
            // reset itself is still returned, so it reaches the device first.
            if (_rows.Any(r => r.MappedSound is not null || r.VolumeOverridden || r.PanOverridden))
                ReapplySetupAfterReset();
            return midiEvent;
        }

        if (midiEvent is not ChannelEvent ce)
            return midiEvent;

        var row = _rows[ce.Channel];

        switch (midiEvent)
        {
            // On a mapped channel, the file's program changes and bank selects (CC0/CC32) are
            // dropped unless bypass is on. The row's own values come from SendSetupEvents.
            case ProgramChangeEvent when row.MappedSound is not null && !BypassMapping:
                return null;
            case ControlChangeEvent cc when row.MappedSound is not null && !BypassMapping
                && (byte)cc.ControlNumber is 0 or 32:
                return null;
            // Every case returns null, so the case order does not change the result.
            case ControlChangeEvent cc when (byte)cc.ControlNumber is 7 && row.VolumeOverridden:
                return null;
            case ControlChangeEvent cc when (byte)cc.ControlNumber is 10 && row.PanOverridden:
                return null;
            case ControlChangeEvent cc when SuppressEffects && (byte)cc.ControlNumber is 91 or 93:
                return null;
        }

        return midiEvent;
    }

    private void ReapplySetupAfterReset()
    {
        // Not awaited: setup is sent about 60 ms later on a pool thread, after the reset event has
        // been returned to playback.
        Task.Run(async () =>
        {
            await Task.Delay(60);
            SendSetupEvents();
        });
    }

    public void Start()
    {
        if (_playback is null) return;
        // Setup goes out before playback starts, so the mapped sounds are in place before the
        // first notes.
        SendSetupEvents();
        TrySend(() => _playback.Start());
    }

    public void Stop() => TrySend(() => _playback?.Stop());

    /// <summary>
    /// MetricTimeSpan converts implicitly to TimeSpan. The result is zero when there is no
    /// playback.
    /// </summary>
    public TimeSpan CurrentTime => _playback?.GetCurrentTime<MetricTimeSpan>() ?? TimeSpan.Zero;

    public void MoveTo(TimeSpan time)
    {
        if (_playback is null) return;
        _playback.MoveToTime(new MetricTimeSpan(time));
        // When stopped, setup is left to Start.
        if (IsPlaying)
            SendSetupEvents();
    }

    public double Speed
    {
        get => _playback?.Speed ?? 1.0;
        // The speed is stored only on the current playback object, so a rebuild by LoadFile or
        // SetDevice does not carry it over.
        set { if (_playback is not null) _playback.Speed = value; }
    }

    /// <summary>
    /// Read inside the note callback, so a change affects the next note without rebuilding
    /// playback.
    /// </summary>
    public int GlobalTranspose { get; set; }

    public bool SuppressEffects { get; set; }

    /// <summary>When true, the project's CC0/32/PC events reach the device (comparison only).</summary>
    public bool BypassMapping { get; private set; }

    /// <summary>
    /// Turning bypass on restores bank 0/0 and each row's original program on channels that have
    /// data, are not drums and have an OriginalProgram of 0 or more. Turning it off resends the
    /// mapped setup. FilterEvent reads the flag on each event.
    /// </summary>
    public void SetBypassMapping(bool bypass, IReadOnlyList<ChannelRow> rows)
    {
        BypassMapping = bypass;
        TrySend(() =>
        {
            if (_device is null) return;
            if (bypass)
            {
                foreach (var row in rows.Where(r => r.HasData && !r.IsDrums && r.OriginalProgram >= 0))
                {
                    var ch = (FourBitNumber)row.Channel;
                    _device.SendEvent(new ControlChangeEvent((SevenBitNumber)0, (SevenBitNumber)0) { Channel = ch });
                    _device.SendEvent(new ControlChangeEvent((SevenBitNumber)32, (SevenBitNumber)0) { Channel = ch });
                    _device.SendEvent(new ProgramChangeEvent((SevenBitNumber)row.OriginalProgram) { Channel = ch });
                }
            }
            else
            {
                SendSetupEvents();
            }
        });
    }

    /// <summary>Sends the sound's CC bank and program once, then a short note.</summary>
    public void PreviewSound(Pa5xSound sound, int channel, bool drums)
    {
        TrySend(() =>
        {
            if (_device is null) return;
            var ch = (FourBitNumber)channel;
            _device.SendEvent(new ControlChangeEvent((SevenBitNumber)0, (SevenBitNumber)sound.Cc00) { Channel = ch });
            _device.SendEvent(new ControlChangeEvent((SevenBitNumber)32, (SevenBitNumber)sound.Cc32) { Channel = ch });
            _device.SendEvent(new ProgramChangeEvent((SevenBitNumber)sound.Pc) { Channel = ch });

            // The test note is 38 on drum channels and 60 otherwise, at velocity 100. Its note-off
            // is sent 400 ms later on a pool thread.
            SevenBitNumber note = (SevenBitNumber)(drums ? 38 : 60);
            _device.SendEvent(new NoteOnEvent(note, (SevenBitNumber)100) { Channel = ch });
            Task.Run(async () =>
            {
                await Task.Delay(400);
                TrySend(() => _device?.SendEvent(new NoteOffEvent(note, (SevenBitNumber)0) { Channel = ch }));
            });
        });
    }

    /// <summary>Sends mapped sound, volume and pan for every channel that has data.</summary>
    public void SendSetupEvents()
    {
        TrySend(() =>
        {
            if (_device is null) return;
            // Only rows with data get setup. Rows without a mapped sound still get volume and pan.
            foreach (var row in _rows.Where(r => r.HasData))
            {
                var ch = (FourBitNumber)row.Channel;
                var sound = row.MappedSound;
                if (sound is not null)
                {
                    _device.SendEvent(new ControlChangeEvent((SevenBitNumber)0, (SevenBitNumber)sound.Cc00) { Channel = ch });
                    _device.SendEvent(new ControlChangeEvent((SevenBitNumber)32, (SevenBitNumber)sound.Cc32) { Channel = ch });
                    _device.SendEvent(new ProgramChangeEvent((SevenBitNumber)sound.Pc) { Channel = ch });
                }
                SendVolume(row);
                SendPan(row);
            }
        });
    }

    public void SendVolume(ChannelRow row)
    {
        TrySend(() =>
        {
            // The value is clamped to the MIDI range, so a Volume of 140 is sent as 127 and -5 as
            // 0.
            _device?.SendEvent(new ControlChangeEvent((SevenBitNumber)7, (SevenBitNumber)Math.Clamp(row.Volume, 0, 127))
            { Channel = (FourBitNumber)row.Channel });
        });
    }

    public void SendPan(ChannelRow row)
    {
        TrySend(() =>
        {
            _device?.SendEvent(new ControlChangeEvent((SevenBitNumber)10, (SevenBitNumber)Math.Clamp(row.Pan, 0, 127))
            { Channel = (FourBitNumber)row.Channel });
        });
    }

    public void SendMapping(ChannelRow row)
    {
        TrySend(() =>
        {
            // Does nothing when the row has no mapped sound.
            if (_device is null || row.MappedSound is null) return;
            var ch = (FourBitNumber)row.Channel;
            _device.SendEvent(new ControlChangeEvent((SevenBitNumber)0, (SevenBitNumber)row.MappedSound.Cc00) { Channel = ch });
            _device.SendEvent(new ControlChangeEvent((SevenBitNumber)32, (SevenBitNumber)row.MappedSound.Cc32) { Channel = ch });
            _device.SendEvent(new ProgramChangeEvent((SevenBitNumber)row.MappedSound.Pc) { Channel = ch });
        });
    }

    public void SilenceMutedChannels()
    {
        TrySend(() =>
        {
            if (_device is null) return;
            // Uses the same mute and solo rule as the note callback. The callback only blocks new
            // notes, so this cuts notes that are already sounding on silenced channels.
            bool anySolo = _rows.Any(r => r.IsSolo);
            foreach (var row in _rows)
            {
                if (row.IsMuted || (anySolo && !row.IsSolo))
                    _device.SendEvent(new ControlChangeEvent((SevenBitNumber)123, (SevenBitNumber)0)
                    { Channel = (FourBitNumber)row.Channel });
            }
        });
    }

    public void AllNotesOff()
    {
        TrySend(() =>
        {
            if (_device is null) return;
            // Sends only CC123. Unlike SoftReset, controllers and effects are left untouched.
            for (int ch = 0; ch < 16; ch++)
                _device.SendEvent(new ControlChangeEvent((SevenBitNumber)123, (SevenBitNumber)0) { Channel = (FourBitNumber)ch });
        });
    }

    private void DisposePlayback()
    {
        _playback?.Stop();
        _playback?.Dispose();
        // Clearing the field makes IsPlaying false and makes the playback-dependent methods return
        // early.
        _playback = null;
    }

    public void Dispose()
    {
        DisposePlayback();
        // The device is disposed but the field is not cleared.
        _device?.Dispose();
    }
}
