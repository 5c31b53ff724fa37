/*
 * Maps free-form category names to one frozen brush per instrument family using case-insensitive
 * substring tests; both the channel rows and the category converter use it.
 */
using System.Windows.Media;

namespace MidiRevoicer;

/// <summary>音色のカテゴリを色で示す（カテゴリの大分類ごとに1色）。</summary>
public static class FamilyColors
{
    static Brush Make(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes each shared static brush read-only and usable from any thread.
        brush.Freeze();
        return brush;
    }

    static readonly Brush Piano = Make(0x4F, 0x8F, 0xD8);
    static readonly Brush Guitar = Make(0xD9, 0xA4, 0x41);
    static readonly Brush Bass = Make(0x8A, 0x6F, 0x4B);
    static readonly Brush Organ = Make(0x9C, 0x7B, 0xC9);
    static readonly Brush Winds = Make(0xE0, 0x7A, 0x3F);  // Sax / Brass / Trumpet 含む
    static readonly Brush Strings = Make(0x4C, 0xA8, 0x6C);
    static readonly Brush Drums = Make(0xD1, 0x5B, 0x5B);
    static readonly Brush Synth = Make(0xB0, 0x5C, 0xA8);
    static readonly Brush Ethnic = Make(0x3F, 0xA8, 0xA0);
    static readonly Brush Mallet = Make(0x6E, 0x9A, 0xB8);
    static readonly Brush Sfx = Make(0x8A, 0x8F, 0x94);
    static readonly Brush None = Brushes.Transparent; // カテゴリ未取得時は色を付けない

    /// <summary>カテゴリ名から大分類の色を決める（カテゴリなしなら透明）</summary>
    public static Brush GetBrush(string? category)
    {
        if (string.IsNullOrEmpty(category)) return None;
        var c = category;
        // The checks run in order and the first match wins, so "Synth Bass" gets Bass and "Synth
        // Strings" gets Strings rather than Synth.
        bool Has(string s) => c.Contains(s, StringComparison.OrdinalIgnoreCase);
        // Drum is tested first, so any category containing it is coloured as drums.
        if (Has("Drum")) return Drums;
        if (Has("Electric Piano") || Has("Piano")) return Piano;
        if (Has("Guitar")) return Guitar;
        if (Has("Bass")) return Bass;
        if (Has("Organ") || Has("Accordion")) return Organ;
        if (Has("Sax") || Has("Woodwind") || Has("Brass") || Has("Trumpet")) return Winds;
        if (Has("Strings") || Has("Vocal") || Has("Choir")) return Strings;
        if (Has("Synth") || Has("Lead") || Has("Pad")) return Synth;
        if (Has("Ethnic")) return Ethnic;
        if (Has("Mallet") || Has("Bell")) return Mallet;
        if (Has("SFX")) return Sfx;
        // Any category matching none of the words shares the neutral SFX colour.
        return Sfx; // 未知のカテゴリも中立色で塗る
    }
}
