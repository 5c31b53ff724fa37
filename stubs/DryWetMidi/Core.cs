// Replacement for Melanchall.DryWetMidi (not served here): MIDI files and events, read and written through NAudio.Midi.
using System.Text;
using Melanchall.DryWetMidi.Common;
using NAudio.Midi;

namespace Melanchall.DryWetMidi.Core;

/// <summary>An event of a track; its time is the delta from the event before it.</summary>
public abstract class MidiEvent
{
    public long DeltaTime { get; set; }

    public MidiEvent Clone() => (MidiEvent)MemberwiseClone();

    /// <summary>NAudio's form of this event at an absolute time, for writing.</summary>
    internal abstract NAudio.Midi.MidiEvent ToNAudio(long time, Encoding encoding);

    /// <summary>This library's form of an event that NAudio read; what it does not model is kept as it was read.</summary>
    internal static MidiEvent FromNAudio(NAudio.Midi.MidiEvent e, Encoding encoding) => e switch
    {
        NAudio.Midi.TextEvent { MetaEventType: MetaEventType.TextEvent } t => new TextEvent(encoding.GetString(t.Data)),
        NAudio.Midi.TextEvent { MetaEventType: MetaEventType.Lyric } t => new LyricEvent(encoding.GetString(t.Data)),
        TempoEvent t => new SetTempoEvent(t.MicrosecondsPerQuarterNote),
        NAudio.Midi.TimeSignatureEvent t => new TimeSignatureEvent((byte)t.Numerator, (byte)(1 << t.Denominator))
        {
            ClocksPerClick = (byte)t.TicksInMetronomeClick,
            ThirtySecondNotesPerBeat = (byte)t.No32ndNotesInQuarterNote,
        },
        SysexEvent s => new SysExEvent(SysExEvent.WithoutLength(s.Data)),
        { CommandCode: < MidiCommandCode.Sysex } => ChannelEvent.FromShortMessage(e.GetAsShortMessage()),
        _ => new KeptEvent(e),
    };
}

/// <summary>An event that this library does not model (track name, marker, key signature...), written back as read.</summary>
internal sealed class KeptEvent(NAudio.Midi.MidiEvent source) : MidiEvent
{
    /// <summary>
    /// Track names, markers, key signatures and other meta events land in this internal type and
    /// get no public type of their own, whereas DryWetMidi reads them as SequenceTrackNameEvent,
    /// MarkerEvent, KeySignatureEvent and so on.
    /// </summary>
    internal override NAudio.Midi.MidiEvent ToNAudio(long time, Encoding encoding)
    {
        var copy = source.Clone();
        copy.AbsoluteTime = time;
        return copy;
    }
}

public abstract class ChannelEvent : MidiEvent
{
    public FourBitNumber Channel { get; set; }

    /// <summary>The message without its channel: status in the low byte, then the data bytes.</summary>
    internal abstract int Message { get; }

    internal int ShortMessage => Message | Channel;

    internal override NAudio.Midi.MidiEvent ToNAudio(long time, Encoding encoding)
    {
        var e = NAudio.Midi.MidiEvent.FromRawMessage(ShortMessage);
        e.AbsoluteTime = time;
        return e;
    }

    /// <summary>Reads a short message; a note-on with velocity 0 is a note-off.</summary>
    internal static ChannelEvent FromShortMessage(int message)
    {
        var data1 = (SevenBitNumber)(byte)((message >> 8) & 0x7F);
        var data2 = (SevenBitNumber)(byte)((message >> 16) & 0x7F);
        // Pitch bend and both kinds of aftertouch fall to the internal OtherChannelEvent, so user
        // code cannot inspect them; DryWetMidi reads them as PitchBendEvent,
        // ChannelAftertouchEvent and NoteAftertouchEvent.
        ChannelEvent e = (message & 0xF0) switch
        {
            0x90 when data2 > 0 => new NoteOnEvent(data1, data2),
            0x80 or 0x90 => new NoteOffEvent(data1, data2),
            0xB0 => new ControlChangeEvent(data1, data2),
            0xC0 => new ProgramChangeEvent(data1),
            _ => new OtherChannelEvent(message & 0xFFFFF0),
        };
        e.Channel = (FourBitNumber)(byte)(message & 0x0F);
        return e;
    }
}

/// <summary>Pitch bend and aftertouch: kept, written and played as they are.</summary>
internal sealed class OtherChannelEvent(int message) : ChannelEvent
{
    internal override int Message => message;
}

public abstract class NoteEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent
{
    public SevenBitNumber NoteNumber { get; set; } = noteNumber;

    public SevenBitNumber Velocity { get; set; } = velocity;

    protected int NoteMessage(int status) => status | NoteNumber << 8 | Velocity << 16;
}

public sealed class NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : NoteEvent(noteNumber, velocity)
{
    internal override int Message => NoteMessage(0x90);
}

public sealed class NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : NoteEvent(noteNumber, velocity)
{
    internal override int Message => NoteMessage(0x80);
}

public sealed class ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue) : ChannelEvent
{
    public SevenBitNumber ControlNumber { get; } = controlNumber;

    public SevenBitNumber ControlValue { get; } = controlValue;

    internal override int Message => 0xB0 | ControlNumber << 8 | ControlValue << 16;
}

public sealed class ProgramChangeEvent(SevenBitNumber programNumber) : ChannelEvent
{
    public SevenBitNumber ProgramNumber { get; } = programNumber;

    internal override int Message => 0xC0 | ProgramNumber << 8;
}

/// <summary>A system exclusive message; <see cref="Data"/> is what follows F0, up to and with the closing F7.</summary>
public sealed class SysExEvent(byte[] data) : MidiEvent
{
    /// <summary>
    /// SysExEvent is sealed here and is built directly, while in DryWetMidi it is abstract and its
    /// concrete forms are NormalSysExEvent and EscapeSysExEvent.
    /// </summary>
    public byte[] Data { get; } = data;

    // NAudio.Midi reads and writes a sysex as F0, its bytes, F7, with no length: the file's length
    // prefix comes in with the bytes on reading, and is put in front of them here for writing.
    internal override NAudio.Midi.MidiEvent ToNAudio(long time, Encoding encoding)
    {
        var length = new List<byte>();
        for (int n = Data.Length; n > 0 || length.Count == 0; n >>= 7)
            length.Insert(0, (byte)((n & 0x7F) | (length.Count > 0 ? 0x80 : 0)));
        return new SysexEvent(time, [.. length, .. Data.SkipLast(1)]);
    }

    internal static byte[] WithoutLength(byte[] read)
    {
        int i = 0, length = 0;
        while (i < read.Length && read[i] >= 0x80) length = (length << 7) | (read[i++] & 0x7F);
        length = (length << 7) | (i < read.Length ? read[i++] : 0);
        return length == read.Length - i + 1 ? [.. read[i..], 0xF7] : [.. read, 0xF7];
    }
}

public abstract class BaseTextEvent(string text) : MidiEvent
{
    public string Text { get; set; } = text;

    private protected NAudio.Midi.MidiEvent ToNAudio(MetaEventType type, long time, Encoding encoding) =>
        new NAudio.Midi.TextEvent("", type, time) { Data = encoding.GetBytes(Text) };
}

/// <summary>Text meta event (0x01).</summary>
public sealed class TextEvent(string text) : BaseTextEvent(text)
{
    internal override NAudio.Midi.MidiEvent ToNAudio(long time, Encoding encoding) =>
        ToNAudio(MetaEventType.TextEvent, time, encoding);
}

/// <summary>Lyric meta event (0x05).</summary>
public sealed class LyricEvent(string text) : BaseTextEvent(text)
{
    internal override NAudio.Midi.MidiEvent ToNAudio(long time, Encoding encoding) =>
        ToNAudio(MetaEventType.Lyric, time, encoding);
}

public sealed class SetTempoEvent(long microsecondsPerQuarterNote) : MidiEvent
{
    public long MicrosecondsPerQuarterNote { get; } = microsecondsPerQuarterNote;

    internal override NAudio.Midi.MidiEvent ToNAudio(long time, Encoding encoding) =>
        new TempoEvent((int)MicrosecondsPerQuarterNote, time);
}

public sealed class TimeSignatureEvent(byte numerator, byte denominator) : MidiEvent
{
    public byte Numerator { get; } = numerator;

    public byte Denominator { get; } = denominator;

    internal byte ClocksPerClick { get; init; } = 24;

    internal byte ThirtySecondNotesPerBeat { get; init; } = 8;

    internal override NAudio.Midi.MidiEvent ToNAudio(long time, Encoding encoding) =>
        new NAudio.Midi.TimeSignatureEvent(time, Numerator, System.Numerics.BitOperations.Log2(Denominator),
            ClocksPerClick, ThirtySecondNotesPerBeat);
}

public sealed class TrackChunk
{
    public List<MidiEvent> Events { get; } = new();
}

public abstract class TimeDivision;

public sealed class TicksPerQuarterNoteTimeDivision(short ticksPerQuarterNote) : TimeDivision
{
    public short TicksPerQuarterNote { get; } = ticksPerQuarterNote;
}

public enum MidiFileFormat
{
    SingleTrack,
    MultiTrack,
}

public sealed class ReadingSettings
{
    public Encoding? TextEncoding { get; set; }
}

public sealed class WritingSettings
{
    public Encoding? TextEncoding { get; set; }
}

public sealed class MidiFile
{
    public List<TrackChunk> Chunks { get; } = new();

    /// <summary>
    /// A new file gets 480 ticks per quarter note here, where DryWetMidi's default is 96.
    /// </summary>
    public TimeDivision TimeDivision { get; set; } = new TicksPerQuarterNoteTimeDivision(480);

    internal short TicksPerQuarterNote => ((TicksPerQuarterNoteTimeDivision)TimeDivision).TicksPerQuarterNote;

    public static MidiFile Read(string filePath, ReadingSettings? settings = null)
    {
        var source = new NAudio.Midi.MidiFile(filePath, false);
        var encoding = settings?.TextEncoding ?? Encoding.Latin1;
        var file = new MidiFile { TimeDivision = new TicksPerQuarterNoteTimeDivision((short)source.DeltaTicksPerQuarterNote) };
        for (int track = 0; track < source.Tracks; track++)
        {
            var chunk = new TrackChunk();
            long time = 0;
            foreach (var e in source.Events[track].Where(e => !NAudio.Midi.MidiEvent.IsEndTrack(e)))
            {
                var midiEvent = MidiEvent.FromNAudio(e, encoding);
                midiEvent.DeltaTime = e.AbsoluteTime - time;
                time = e.AbsoluteTime;
                chunk.Events.Add(midiEvent);
            }
            file.Chunks.Add(chunk);
        }
        return file;
    }

    public void Write(string filePath, bool overwriteFile = false, MidiFileFormat format = MidiFileFormat.MultiTrack,
        WritingSettings? settings = null)
    {
        if (!overwriteFile && File.Exists(filePath))
            throw new IOException($"The file '{filePath}' already exists.");
        var encoding = settings?.TextEncoding ?? Encoding.Latin1;
        var collection = new MidiEventCollection((int)format, TicksPerQuarterNote);
        foreach (var chunk in Chunks)
        {
            long time = 0;
            collection.AddTrack(chunk.Events.Select(e => e.ToNAudio(time += e.DeltaTime, encoding)).ToList());
        }
        collection.PrepareForExport();
        NAudio.Midi.MidiFile.Export(filePath, collection);
    }

    /// <summary>A deep copy: its events can be changed without touching this file.</summary>
    public MidiFile Clone()
    {
        var copy = new MidiFile { TimeDivision = TimeDivision };
        foreach (var chunk in Chunks)
        {
            var chunkCopy = new TrackChunk();
            chunkCopy.Events.AddRange(chunk.Events.Select(e => e.Clone()));
            copy.Chunks.Add(chunkCopy);
        }
        return copy;
    }
}
