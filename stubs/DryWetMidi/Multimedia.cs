// Replacement for Melanchall.DryWetMidi (not served here): MIDI output ports through NAudio.WinMM, and real-time playback.
using System.Diagnostics;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using MidiOut = NAudio.Midi.MidiOut;

namespace Melanchall.DryWetMidi.Multimedia;

/// <summary>A MIDI output port of the system; it opens on its first send.</summary>
public sealed class OutputDevice : IDisposable
{
    private readonly int _deviceNumber;
    private readonly object _lock = new();
    private MidiOut? _port;

    private OutputDevice(int deviceNumber, string name)
    {
        _deviceNumber = deviceNumber;
        Name = name;
    }

    public string Name { get; }

    public static IEnumerable<OutputDevice> GetAll() =>
        Enumerable.Range(0, MidiOut.NumberOfDevices).Select(i => new OutputDevice(i, MidiOut.DeviceInfo(i).ProductName)).ToList();

    /// <summary>Sends a channel message or a sysex; other events are not for a port.</summary>
    public void SendEvent(MidiEvent midiEvent)
    {
        lock (_lock)
        {
            _port ??= new MidiOut(_deviceNumber);
            if (midiEvent is ChannelEvent channelEvent) _port.Send(channelEvent.ShortMessage);
            else if (midiEvent is SysExEvent sysEx) _port.SendBuffer([0xF0, .. sysEx.Data]);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _port?.Dispose();
            _port = null;
        }
    }
}

public sealed class NotesEventArgs(IEnumerable<Note> notes) : EventArgs
{
    public IEnumerable<Note> Notes { get; } = notes;
}

/// <summary>Plays a file's events through a port in real time, on a background thread.</summary>
public sealed class Playback : IDisposable
{
    private sealed class PlayedNote(NoteOnEvent on, long length, SevenBitNumber offVelocity)
    {
        public NoteOnEvent On { get; } = on;
        public long Length { get; } = length;
        public SevenBitNumber OffVelocity { get; } = offVelocity;
    }

    private sealed record Step(long Tick, TimeSpan Time, MidiEvent? Event, PlayedNote? Note, bool NoteEnds);

    private readonly List<Step> _steps = new();
    private readonly TempoMap _tempoMap;
    private readonly OutputDevice _device;
    private readonly Dictionary<PlayedNote, NotePlaybackData> _sounding = new();
    private readonly object _lock = new();
    private Thread? _thread;
    private volatile bool _running;
    private int _next;
    private TimeSpan _position;

    internal Playback(MidiFile file, OutputDevice device)
    {
        _tempoMap = file.GetTempoMap();
        _device = device;
        var steps = new List<(long Tick, MidiEvent? Event, PlayedNote? Note, bool NoteEnds)>();
        var open = new Dictionary<(int, int), Queue<(NoteOnEvent On, long Tick)>>();
        foreach (var e in file.GetTimedEvents())
        {
            if (e.Event is NoteEvent note)
            {
                var key = ((int)note.Channel, (int)note.NoteNumber);
                if (!open.TryGetValue(key, out var started)) open[key] = started = new();
                if (note is NoteOnEvent on) started.Enqueue((on, e.Time));
                else if (started.TryDequeue(out var start)) AddNote(start.On, start.Tick, e.Time, note.Velocity);
            }
            else
            {
                steps.Add((e.Time, e.Event, null, false));
            }
        }
        long end = steps.Select(s => s.Tick).DefaultIfEmpty().Max();
        foreach (var start in open.Values.SelectMany(q => q))
            AddNote(start.On, start.Tick, Math.Max(end, start.Tick), (SevenBitNumber)0);

        // at the same tick, notes end before anything else happens
        foreach (var s in steps.OrderBy(s => s.Tick).ThenBy(s => s.NoteEnds ? 0 : 1))
            _steps.Add(new Step(s.Tick, TimeConverter.ConvertTo<MetricTimeSpan>(s.Tick, _tempoMap), s.Event, s.Note, s.NoteEnds));

        void AddNote(NoteOnEvent on, long start, long stop, SevenBitNumber offVelocity)
        {
            var played = new PlayedNote(on, stop - start, offVelocity);
            steps.Add((start, null, played, false));
            steps.Add((stop, null, played, true));
        }
    }

    /// <summary>Called for each note as it starts; null drops the note.</summary>
    public Func<NotePlaybackData, long, long, TimeSpan, NotePlaybackData?>? NoteCallback { get; set; }

    /// <summary>Called for each event that is not a note; null drops it.</summary>
    public Func<MidiEvent, long, TimeSpan, MidiEvent?>? EventCallback { get; set; }

    /// <summary>
    /// TrackProgram and TrackControlValue are stored but never read in this stub, so a jump with
    /// MoveToTime sends no program or controller state; in DryWetMidi, when they are true, a jump
    /// sends the program and control values in force at the new time.
    /// </summary>
    public bool TrackProgram { get; set; } = true;

    public bool TrackControlValue { get; set; } = true;

    public double Speed { get; set; } = 1.0;

    public bool IsRunning => _running;

    public event EventHandler<NotesEventArgs>? NotesPlaybackStarted;

    public event EventHandler? Finished;

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    /// <summary>Pauses where it is and switches off the sounding notes.</summary>
    public void Stop()
    {
        _running = false;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
        lock (_lock) NotesOff();
    }

    public void MoveToTime(MetricTimeSpan time)
    {
        lock (_lock)
        {
            NotesOff();
            _position = time;
            _next = _steps.FindIndex(s => s.Time >= _position);
            if (_next < 0) _next = _steps.Count;
        }
    }

    public TTimeSpan GetCurrentTime<TTimeSpan>() where TTimeSpan : ITimeSpan
    {
        lock (_lock)
            return TimeConverter.ConvertTo<TTimeSpan>(_tempoMap.FromMetric(_position), _tempoMap);
    }

    public void Dispose() => Stop();

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        bool finished = false;
        try
        {
            while (_running && !finished)
            {
                lock (_lock)
                {
                    var now = clock.Elapsed;
                    _position += (now - last) * Speed;
                    last = now;
                    while (_next < _steps.Count && _steps[_next].Time <= _position) Play(_steps[_next++]);
                    finished = _next >= _steps.Count;
                }
                if (!finished) Thread.Sleep(1);
            }
        }
        catch (Exception)
        {
            // the port is gone: the playback stops where it is
        }
        _running = false;
        if (finished) Finished?.Invoke(this, EventArgs.Empty);
    }

    private void Play(Step step)
    {
        if (step.Note is not { } note)
        {
            var midiEvent = EventCallback is null ? step.Event : EventCallback(step.Event!, step.Tick, step.Time);
            if (midiEvent is not null) _device.SendEvent(midiEvent);
            return;
        }
        if (step.NoteEnds)
        {
            if (_sounding.Remove(note, out var sounding))
                _device.SendEvent(new NoteOffEvent(sounding.NoteNumber, sounding.OffVelocity) { Channel = sounding.Channel });
            return;
        }
        var data = new NotePlaybackData(note.On.NoteNumber, note.On.Velocity, note.OffVelocity, note.On.Channel);
        var played = NoteCallback is null ? data : NoteCallback(data, step.Tick, note.Length, step.Time);
        if (played is null) return;
        _device.SendEvent(new NoteOnEvent(played.NoteNumber, played.Velocity) { Channel = played.Channel });
        _sounding[note] = played;
        NotesPlaybackStarted?.Invoke(this, new NotesEventArgs([new Note(note.On.Channel, note.On.Velocity)]));
    }

    private void NotesOff()
    {
        var sounding = _sounding.Values.ToList();
        _sounding.Clear();
        foreach (var note in sounding)
            _device.SendEvent(new NoteOffEvent(note.NoteNumber, note.OffVelocity) { Channel = note.Channel });
    }
}

public static class PlaybackUtilities
{
    public static Playback GetPlayback(this MidiFile file, OutputDevice outputDevice) => new(file, outputDevice);
}
