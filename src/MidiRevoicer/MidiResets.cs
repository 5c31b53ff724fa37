/*
 * Checks a SysEx event's data bytes against three fixed byte patterns and reports whether any of
 * them matches.
 */
namespace MidiRevoicer {
    public static class MidiResets {
        public static bool IsResetSysEx(Melanchall.DryWetMidi.Core.SysExEvent sysEx) {
            byte[] b = sysEx.Data;
            // Data shorter than three bytes cannot fill any pattern. No check reads byte 1, so any
            // value there matches.
            if (b == null || b.Length < 3) {
                return false;
            }

            if (b[0] == 0x7E && b[2] == 0x09) {
                return true;
            }

            // Testing the length before reading indexes 2 to 6 lets short messages fall through
            // instead of throwing.
            if (b[0] == 0x41 && b.Length >= 7 &&
                b[2] == 0x42 && b[3] == 0x12 &&
                b[4] == 0x40 && b[5] == 0x00 && b[6] == 0x7F) {
                return true;
            }

            if (b[0] == 0x43 && b.Length >= 7 &&
                b[2] == 0x4C && b[3] == 0x00 && b[4] == 0x00 && b[5] == 0x7E) {
                return true;
            }

            return false;
        }
  }
}
