/*
 * Checks MidiResets.IsResetSysEx on SysEx bodies given as hex strings: three must count as resets
 * and two must not, one of them only two bytes long.
 */
using Melanchall.DryWetMidi.Core;

namespace MidiRevoicer.Tests;

public class MidiResetsTests
{
    [Theory]
    [InlineData("7E7F0901F7", true)]
    [InlineData("4110421240007F0041F7", true)]
    [InlineData("43104C00007E00F7", true)]
    [InlineData("4310000000F7", false)]
    [InlineData("7E7F", false)]
    public void ResetSysExIsRecognised(string data, bool isReset)
    {
        Assert.Equal(isReset, MidiResets.IsResetSysEx(new SysExEvent(Convert.FromHexString(data))));
    }
}
