/*
 * Writes a copy of a loaded MIDI file with each row's remapping, changed volume and pan, and
 * transposition applied. It strips the original program, bank, volume and pan events that the rows
 * replace, then shifts note numbers. It then adds one track carrying the replacement settings at
 * tick 0 and again right after each reset SysEx, since a reset would undo them.
 */
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using Pa5xMapping;

namespace MidiRevoicer;

public static class ExportService
{
    /// <summary>割り当てた音色・音量・パンと移調を反映してMIDIファイルを書き出す。
    /// 設定は先頭と、曲中のリセットの直後に送り直す。
    /// </summary>
    public static void Export(MidiFile original, ChannelRow[] rows, string path, int globalTranspose = 0, bool suppressEffects = false)
    {
        // Works on a clone so the loaded file stays as it was read.
        var file = original.Clone();
        var mappedChannels = rows.Where(r => r.MappedSound != null).Select(r => r.Channel).ToHashSet();
        var volumeChannels = rows.Where(r => r.VolumeOverridden).Select(r => r.Channel).ToHashSet();
        var panChannels = rows.Where(r => r.PanOverridden).Select(r => r.Channel).ToHashSet();
        // With no overrides, no settings track is built and resets need not be found.
        bool anyOverride = mappedChannels.Count > 0 || volumeChannels.Count > 0 || panChannels.Count > 0;

        // 曲中のリセットの時刻（リセットで設定が戻るので、その直後に送り直す）
        var resetTimes = anyOverride
            ? file.GetTimedEvents().Where(te => te.Event is SysExEvent s && MidiResets.IsResetSysEx(s))
                .Select(te => te.Time).Distinct().ToList()
            : new List<long>();

        // 置き換えるチャンネルの元の音色・音量・パンの指定は消しておく
        file.RemoveTimedEvents(te =>
            (te.Event is ProgramChangeEvent pc && mappedChannels.Contains(pc.Channel)) ||
            (te.Event is ControlChangeEvent cc &&
             (((cc.ControlNumber == 0 || cc.ControlNumber == 32) && mappedChannels.Contains(cc.Channel)) ||  // バンクは送る音のものに置き換える
              (cc.ControlNumber == 7 && volumeChannels.Contains(cc.Channel)) ||
              (cc.ControlNumber == 10 && panChannels.Contains(cc.Channel)) ||
              (suppressEffects && (cc.ControlNumber == 91 || cc.ControlNumber == 93))))); // エフェクト系の送信を止める

        // 元データの全音を半音単位で移調する（ドラムチャンネルは対象外）
        foreach (var note in file.GetTrackChunks().SelectMany(tc => tc.Events).OfType<NoteEvent>())
        {
            int ch = note.Channel;
            if (ch == 9) continue;
            // rows is indexed by channel number, so it must hold one row per channel 0-15 in
            // order; e.g. note 120 with a total of +12 clamps to 127.
            int total = globalTranspose + rows[ch].Transpose;
            if (total == 0) continue;
            note.NoteNumber = (SevenBitNumber)Math.Clamp(note.NoteNumber + total, 0, 127);
        }

        if (anyOverride)
        {
            // 音のあるチャンネルに送る音色（CC0/CC32/PC）と変更した音量・パン
            List<MidiEvent> BuildSettingEvents()
            {
                // Built fresh for each send time so every TimedEvent gets its own event objects.
                var events = new List<MidiEvent>();
                foreach (ChannelRow r in rows.Where(r => r.HasData))
                {
                    var ch = (FourBitNumber)r.Channel;
                    var ps = r.MappedSound;
                    if (ps != null)
                    {
                        // Bank select CC0 and CC32 precede the program change so the receiver
                        // picks the program from the new bank.
                        events.Add(new ControlChangeEvent((SevenBitNumber)0, (SevenBitNumber)ps.Cc00) { Channel = ch });
                        events.Add(new ControlChangeEvent((SevenBitNumber)32, (SevenBitNumber)ps.Cc32) { Channel = ch });
                        events.Add(new ProgramChangeEvent((SevenBitNumber)ps.Pc) { Channel = ch });
                    }
                    if (r.VolumeOverridden) events.Add(new ControlChangeEvent((SevenBitNumber)7, (SevenBitNumber)Math.Clamp((int)r.Volume, 0, 127)) { Channel = ch });
                    if (r.PanOverridden) events.Add(new ControlChangeEvent((SevenBitNumber)10, (SevenBitNumber)Math.Clamp((int)r.Pan, 0, 127)) { Channel = ch });
                }
                return events;
            }

            // 先頭と、曲中のリセットの直後に送る
            var times = new List<long> { 0 };
            // One tick after each reset, e.g. a reset at 480 gets its settings at 481, so they
            // arrive once the reset has taken effect.
            times.AddRange(resetTimes.Select(t => t + 1));
            var timedEvents = new List<TimedEvent>();
            foreach (var tick in times)
                foreach (var midiEvent in BuildSettingEvents())
                    timedEvents.Add(new TimedEvent(midiEvent, tick));

            var settingsChunk = timedEvents.OrderBy(te => te.Time).ToTrackChunk();
            // The settings go in as the second chunk when the file has any chunks, and otherwise
            // as the only chunk.
            int index = file.Chunks.Count > 0 ? 1 : 0;
            file.Chunks.Insert(index, settingsChunk);
        }

        file.Write(path, overwriteFile: true, MidiFileFormat.MultiTrack,
            new WritingSettings { TextEncoding = MainWindow.MidiTextEncoding });
    }
}
