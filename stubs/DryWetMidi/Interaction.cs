// Replacement for Melanchall.DryWetMidi (not served here): events at absolute times, the tempo map and time conversions.
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Interaction;

/// <summary>An event at its absolute time in ticks.</summary>
public sealed class TimedEvent(MidiEvent midiEvent, long time)
{
    public MidiEvent Event { get; } = midiEvent;

    public long Time { get; } = time;
}

public static class MidiFileUtilities
{
    /// <summary>Every event of every track, by time.</summary>
    public static IEnumerable<TimedEvent> GetTimedEvents(this MidiFile file) =>
        file.Chunks.SelectMany(chunk =>
        {
            long time = 0;
            return chunk.Events.Select(e => new TimedEvent(e, time += e.DeltaTime)).ToList();
        }).OrderBy(e => e.Time).ToList();

    /// <summary>Removes the matching events; the events after them keep their times.</summary>
    public static void RemoveTimedEvents(this MidiFile file, Predicate<TimedEvent> match)
    {
        foreach (var chunk in file.Chunks)
        {
            long time = 0, carried = 0;
            var kept = new List<MidiEvent>();
            foreach (var e in chunk.Events)
            {
                time += e.DeltaTime;
                if (match(new TimedEvent(e, time)))
                {
                    carried += e.DeltaTime;
                    continue;
                }
                e.DeltaTime += carried;
                carried = 0;
                kept.Add(e);
            }
            chunk.Events.Clear();
            chunk.Events.AddRange(kept);
        }
    }

    /// <summary>A track of these events, in time order.</summary>
    public static TrackChunk ToTrackChunk(this IEnumerable<TimedEvent> events)
    {
        var chunk = new TrackChunk();
        long time = 0;
        foreach (var e in events.OrderBy(e => e.Time))
        {
            e.Event.DeltaTime = e.Time - time;
            time = e.Time;
            chunk.Events.Add(e.Event);
        }
        return chunk;
    }

    public static IEnumerable<TrackChunk> GetTrackChunks(this MidiFile file) => file.Chunks;

    public static TempoMap GetTempoMap(this MidiFile file) => new(file);

    /// <summary>The time of the file's last event.</summary>
    public static TTimeSpan GetDuration<TTimeSpan>(this MidiFile file) where TTimeSpan : ITimeSpan =>
        TimeConverter.ConvertTo<TTimeSpan>(file.GetTimedEvents().LastOrDefault()?.Time ?? 0, file.GetTempoMap());
}

/// <summary>
/// Only BarBeatTicksTimeSpan and MetricTimeSpan exist here, whereas DryWetMidi also has
/// MidiTimeSpan, MusicalTimeSpan and BarBeatFractionTimeSpan, and its TimeConverter accepts those
/// as well.
/// </summary>
public interface ITimeSpan;

/// <summary>A real time.</summary>
public sealed class MetricTimeSpan(TimeSpan timeSpan) : ITimeSpan
{
    public TimeSpan TimeSpan { get; } = timeSpan;

    public static implicit operator TimeSpan(MetricTimeSpan timeSpan) => timeSpan.TimeSpan;
}

/// <summary>A musical time, counted from zero: whole bars, whole beats, then ticks.</summary>
public sealed class BarBeatTicksTimeSpan(long bars, long beats, long ticks) : ITimeSpan
{
    public long Bars { get; } = bars;

    public long Beats { get; } = beats;

    public long Ticks { get; } = ticks;
}

public static class TimeConverter
{
    public static TTimeSpan ConvertTo<TTimeSpan>(long time, TempoMap tempoMap) where TTimeSpan : ITimeSpan =>
        (TTimeSpan)(typeof(TTimeSpan) == typeof(BarBeatTicksTimeSpan)
            ? tempoMap.ToBarBeatTicks(time)
            : (ITimeSpan)new MetricTimeSpan(tempoMap.ToMetric(time)));

    public static long ConvertFrom(ITimeSpan timeSpan, TempoMap tempoMap) => timeSpan switch
    {
        BarBeatTicksTimeSpan bbt => tempoMap.FromBarBeatTicks(bbt),
        MetricTimeSpan metric => tempoMap.FromMetric(metric),
        _ => throw new NotSupportedException(timeSpan.GetType().Name),
    };
}

/// <summary>The file's tempo changes and time signatures, which turn ticks into real and musical time.</summary>
public sealed class TempoMap
{
    private readonly long _ticksPerQuarterNote;
    private readonly List<(long Time, long MicrosecondsPerQuarterNote)> _tempos = [(0, 500_000)];
    private readonly List<(long Time, int Numerator, int Denominator)> _signatures = [(0, 4, 4)];

    internal TempoMap(MidiFile file)
    {
        _ticksPerQuarterNote = file.TicksPerQuarterNote;
        foreach (var e in file.GetTimedEvents())
        {
            if (e.Event is SetTempoEvent tempo) _tempos.Add((e.Time, tempo.MicrosecondsPerQuarterNote));
            if (e.Event is TimeSignatureEvent signature) _signatures.Add((e.Time, signature.Numerator, signature.Denominator));
        }
    }

    private double MicrosecondsPerTick(int tempo) => (double)_tempos[tempo].MicrosecondsPerQuarterNote / _ticksPerQuarterNote;

    internal TimeSpan ToMetric(long ticks)
    {
        double microseconds = 0;
        for (int i = 0; i < _tempos.Count && _tempos[i].Time < ticks; i++)
        {
            long end = i + 1 < _tempos.Count ? Math.Min(_tempos[i + 1].Time, ticks) : ticks;
            microseconds += (end - _tempos[i].Time) * MicrosecondsPerTick(i);
        }
        return TimeSpan.FromTicks((long)Math.Round(microseconds * 10));
    }

    internal long FromMetric(TimeSpan time)
    {
        double microseconds = time.Ticks / 10.0;
        for (int i = 0; ; i++)
        {
            double segment = i + 1 < _tempos.Count ? (_tempos[i + 1].Time - _tempos[i].Time) * MicrosecondsPerTick(i) : double.MaxValue;
            if (microseconds < segment)
                return _tempos[i].Time + (long)Math.Round(microseconds / MicrosecondsPerTick(i));
            microseconds -= segment;
        }
    }

    /// <summary>Ticks per beat and per bar under a signature, and its whole bars up to the next one (a cut bar counts).</summary>
    private (long Beat, long Bar, long Bars) Measure(int signature)
    {
        var (time, numerator, denominator) = _signatures[signature];
        long beat = _ticksPerQuarterNote * 4 / denominator, bar = beat * numerator;
        long bars = signature + 1 < _signatures.Count ? (_signatures[signature + 1].Time - time + bar - 1) / bar : long.MaxValue;
        return (beat, bar, bars);
    }

    internal BarBeatTicksTimeSpan ToBarBeatTicks(long ticks)
    {
        long bars = 0;
        int i = 0;
        for (; i + 1 < _signatures.Count && _signatures[i + 1].Time <= ticks; i++) bars += Measure(i).Bars;
        var (beat, bar, _) = Measure(i);
        long rest = ticks - _signatures[i].Time;
        return new BarBeatTicksTimeSpan(bars + rest / bar, rest % bar / beat, rest % beat);
    }

    internal long FromBarBeatTicks(BarBeatTicksTimeSpan time)
    {
        long bars = time.Bars;
        int i = 0;
        for (; Measure(i).Bars <= bars; i++) bars -= Measure(i).Bars;
        var (beat, bar, _) = Measure(i);
        return _signatures[i].Time + bars * bar + time.Beats * beat + time.Ticks;
    }
}

/// <summary>A note as it is played.</summary>
public sealed class Note(FourBitNumber channel, SevenBitNumber velocity)
{
    /// <summary>
    /// A note carries only its channel and velocity here, whereas DryWetMidi's Note also has its
    /// note number, time, length and off velocity.
    /// </summary>
    public FourBitNumber Channel { get; } = channel;

    public SevenBitNumber Velocity { get; } = velocity;
}

/// <summary>What a playback sends for a note; a callback may hand back another.</summary>
public sealed class NotePlaybackData(SevenBitNumber noteNumber, SevenBitNumber velocity, SevenBitNumber offVelocity, FourBitNumber channel)
{
    public SevenBitNumber NoteNumber { get; } = noteNumber;

    public SevenBitNumber Velocity { get; } = velocity;

    public SevenBitNumber OffVelocity { get; } = offVelocity;

    public FourBitNumber Channel { get; } = channel;
}
