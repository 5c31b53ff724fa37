// Replacement for Melanchall.DryWetMidi (not served here): the 7-bit and 4-bit numbers of MIDI data.
namespace Melanchall.DryWetMidi.Common;

/// <summary>A MIDI data byte, 0–127.</summary>
public readonly struct SevenBitNumber
{
    private readonly byte _value;

    public SevenBitNumber(byte value)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, (byte)127);
        _value = value;
    }

    public static implicit operator byte(SevenBitNumber number) => number._value;

    public static explicit operator SevenBitNumber(byte value) => new(value);
}

/// <summary>A MIDI channel, 0–15.</summary>
public readonly struct FourBitNumber
{
    private readonly byte _value;

    public FourBitNumber(byte value)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, (byte)15);
        _value = value;
    }

    public static implicit operator byte(FourBitNumber number) => number._value;

    public static explicit operator FourBitNumber(byte value) => new(value);
}
