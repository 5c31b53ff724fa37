namespace Pa5xMapping;

/// <summary>General MIDI program names and the hints that lead them to Pa5X sounds.</summary>
public static class GmReference
{
    /// <summary>The 128 General MIDI program names; the index is the program number.</summary>
    public static readonly string[] ProgramNames =
    [
        "Acoustic Grand Piano", "Bright Acoustic Piano", "Electric Grand Piano", "Honky-tonk Piano",
        "Electric Piano 1", "Electric Piano 2", "Harpsichord", "Clavinet",
        "Celesta", "Glockenspiel", "Music Box", "Vibraphone",
        "Marimba", "Xylophone", "Tubular Bells", "Dulcimer",
        "Drawbar Organ", "Percussive Organ", "Rock Organ", "Church Organ",
        "Reed Organ", "Accordion", "Harmonica", "Tango Accordion",
        "Acoustic Guitar (nylon)", "Acoustic Guitar (steel)", "Electric Guitar (jazz)", "Electric Guitar (clean)",
        "Electric Guitar (muted)", "Overdriven Guitar", "Distortion Guitar", "Guitar Harmonics",
        "Acoustic Bass", "Electric Bass (finger)", "Electric Bass (pick)", "Fretless Bass",
        "Slap Bass 1", "Slap Bass 2", "Synth Bass 1", "Synth Bass 2",
        "Violin", "Viola", "Cello", "Contrabass",
        "Tremolo Strings", "Pizzicato Strings", "Orchestral Harp", "Timpani",
        "String Ensemble 1", "String Ensemble 2", "Synth Strings 1", "Synth Strings 2",
        "Choir Aahs", "Voice Oohs", "Synth Voice", "Orchestra Hit",
        "Trumpet", "Trombone", "Tuba", "Muted Trumpet",
        "French Horn", "Brass Section", "Synth Brass 1", "Synth Brass 2",
        "Soprano Sax", "Alto Sax", "Tenor Sax", "Baritone Sax",
        "Oboe", "English Horn", "Bassoon", "Clarinet",
        "Piccolo", "Flute", "Recorder", "Pan Flute",
        "Blown Bottle", "Shakuhachi", "Whistle", "Ocarina",
        "Lead 1 (square)", "Lead 2 (sawtooth)", "Lead 3 (calliope)", "Lead 4 (chiff)",
        "Lead 5 (charang)", "Lead 6 (voice)", "Lead 7 (fifths)", "Lead 8 (bass + lead)",
        "Pad 1 (new age)", "Pad 2 (warm)", "Pad 3 (polysynth)", "Pad 4 (choir)",
        "Pad 5 (bowed)", "Pad 6 (metallic)", "Pad 7 (halo)", "Pad 8 (sweep)",
        "FX 1 (rain)", "FX 2 (soundtrack)", "FX 3 (crystal)", "FX 4 (atmosphere)",
        "FX 5 (brightness)", "FX 6 (goblins)", "FX 7 (echoes)", "FX 8 (sci-fi)",
        "Sitar", "Banjo", "Shamisen", "Koto",
        "Kalimba", "Bagpipe", "Fiddle", "Shanai",
        "Tinkle Bell", "Agogo", "Steel Drums", "Woodblock",
        "Taiko Drum", "Melodic Tom", "Synth Drum", "Reverse Cymbal",
        "Guitar Fret Noise", "Breath Noise", "Seashore", "Bird Tweet",
        "Telephone Ring", "Helicopter", "Applause", "Gunshot",
    ];

    /// <summary>The Pa5X Factory category of each block of GM programs (first program of the block, name).</summary>
    private static readonly (int First, string Name)[] FactoryCategories =
    [
        (0, "Piano"), (4, "Electric Piano"), (8, "Mallet & Bell"), (16, "Organ"), (21, "Accordion"),
        (24, "Guitar"), (32, "Bass"), (40, "Strings"), (52, "Vocal & Choir"), (55, "Strings"),
        (56, "Brass"), (64, "Sax"), (68, "Woodwind"), (80, "Synth Lead"), (88, "Synth Pad"),
        (104, "Ethnic"), (112, "Percussion"), (120, "SFX"),
    ];

    /// <summary>The Pa5X Factory category of a GM program, as "Factory/&lt;name&gt;".</summary>
    public static string GetFactoryCategory(int gmProgram) =>
        "Factory/" + FactoryCategories.Last(c => c.First <= gmProgram).Name;

    /// <summary>Words that, found in both the GM name and a sound's name, mark a close match.</summary>
    public static readonly string[] SignatureKeywords =
    [
        "grand", "bright", "honky", "nylon", "steel", "jazz", "clean", "muted", "overdrive",
        "distortion", "fretless", "slap", "pizzicato", "tremolo", "choir", "harp", "brass",
    ];

    /// <summary>Lowercase tokens that mark a fitting Pa5X sound for a GM program.</summary>
    public static readonly Dictionary<int, string[]> RichHints = new()
    {
        [0] = ["concert", "grand"],
        [4] = ["tine", "rhodes"],
        [16] = ["jazz", "drawbar"],
        [21] = ["musette"],
        [24] = ["nylon"],
        [25] = ["folk"],
        [26] = ["jazz"],
        [33] = ["finger"],
        [48] = ["ensemble"],
        [52] = ["choir"],
        [56] = ["trumpet"],
        [65] = ["alto"],
        [73] = ["flute"],
    };
}
