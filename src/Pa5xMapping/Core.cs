/*
 * Ranks keyboard sounds as replacements for a General MIDI program number. Each sound carries a
 * category path, a name and a bank/program triple (CC00, CC32, PC), from which flags classify it
 * as GM/XG, legacy, DNC or drum kit. RevoiceEngine reads the sounds from a SoundDatabase and
 * offers three rankings. Safe mode keeps GM/XG sounds that share the program number. Rich mode
 * scores names in the program's factory and legacy categories against the GM name, and falls back
 * on the safe list. Drum ranking scores every drum kit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pa5xMapping;

public sealed record Pa5xSound
{
    public required string Category { get; init; }
    public required string Name { get; init; }
    public required int Cc00 { get; init; }
    public required int Cc32 { get; init; }
    public required int Pc { get; init; }

    public bool IsGmXg => Category.StartsWith("GM/XG", StringComparison.OrdinalIgnoreCase);
    public bool IsLegacy => Category.StartsWith("Legacy", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A sound counts as DNC if its name contains DNC, ends in " DN", or has DN as a whole word
    /// optionally followed by digits, such as "Guitar DN2". The regex test is case-sensitive,
    /// unlike the other two.
    /// </summary>
    public bool IsDnc => Name.Contains("DNC", StringComparison.OrdinalIgnoreCase)
                      || Name.EndsWith(" DN", StringComparison.OrdinalIgnoreCase)
                      || Regex.IsMatch(Name, @"\bDN\d*\b");
    /// <summary>
    /// Bank MSB 120 or 127 marks a kit whatever its category.
    /// </summary>
    public bool IsDrumKit => Category.Contains("Drum", StringComparison.OrdinalIgnoreCase)
                           || Cc00 is 120 or 127;

    public override string ToString() => $"{Name} [{Category}] ({Cc00}/{Cc32}/{Pc})";
}

public sealed record RevoiceCandidate(Pa5xSound Sound, double Score);

public sealed class RevoiceEngine
{
    /// <summary>
    /// These words are so common in instrument names that sharing them says little, so TokenWeight
    /// gives them 0.35 instead of 1.0.
    /// </summary>
    private static readonly HashSet<string> GenericTokens = new(StringComparer.Ordinal)
    {
        "piano", "guitar", "bass", "organ", "sax", "string", "strings", "brass", "pad",
        "lead", "flute", "drum", "drums", "bell", "bells", "voice", "choir", "horn",
        "synth", "acoustic", "electric",
    };

    private readonly SoundDatabase _db;

    public RevoiceEngine(SoundDatabase db) => _db = db;

    public IReadOnlyList<RevoiceCandidate> GetCandidates(int gmProgram, RevoiceMode mode)
    {
        // Rejects numbers outside the 0..127 GM range before either mode indexes per-program
        // tables.
        if (gmProgram is < 0 or > 127) throw new ArgumentOutOfRangeException(nameof(gmProgram));
        return mode == RevoiceMode.Safe ? GetSafeCandidates(gmProgram) : GetRichCandidates(gmProgram);
    }

    public IReadOnlyList<RevoiceCandidate> GetDrumCandidates(int gmProgram)
    {
        var drumKits = _db.Sounds.Where(s => s.IsDrumKit).ToList();
        return drumKits
            .Select(k =>
            {
                double score = 0;
                if (k.Category.Equals("GM/XG/Drum", StringComparison.OrdinalIgnoreCase)) score += 50;
                // All kits are kept; only the order changes. For example, a GM/XG/Drum kit with
                // the same PC scores 150, while a Factory kit eight programs away scores 20 - 8 =
                // 12.
                if (k.Pc == gmProgram) score += 100; else score -= Math.Abs(k.Pc - gmProgram);
                if (k.IsLegacy) score -= 30;
                if (k.Category.StartsWith("Factory", StringComparison.OrdinalIgnoreCase)) score += 20;
                return new RevoiceCandidate(k, score);
            })
            .OrderByDescending(c => c.Score)
            .ToList();
    }

    private List<RevoiceCandidate> GetSafeCandidates(int gmProgram)
    {
        // Every qualifying sound starts at 100, so bank and name suffix only order them. For
        // example, CC00 121 with a name ending " GM" scores 135.
        return _db.Sounds
            .Where(s => s.IsGmXg && !s.IsDrumKit && s.Pc == gmProgram)
            .Select(s =>
            {
                double score = 100;
                if (s.Cc00 == 121) score += 20; else if (s.Cc00 == 0) score += 10;
                if (s.Name.EndsWith(" GM", StringComparison.OrdinalIgnoreCase)) score += 15;
                else if (s.Name.EndsWith(" XG", StringComparison.OrdinalIgnoreCase)) score += 7;
                return new RevoiceCandidate(s, score);
            })
            .OrderByDescending(c => c.Score)
            .ToList();
    }

    private List<RevoiceCandidate> GetRichCandidates(int gmProgram)
    {
        var gmName = GmReference.ProgramNames[gmProgram];
        var factoryCategory = GmReference.GetFactoryCategory(gmProgram);
        // The legacy category is the factory one with its "Factory/" prefix swapped.
        var legacyCategory = factoryCategory.Replace("Factory/", "Legacy/");

        var factory = _db.InCategory(factoryCategory)
            .Select(s => new RevoiceCandidate(s, ScoreRich(gmProgram, gmName, s)))
            .OrderByDescending(c => c.Score)
            .ToList();
        var legacy = _db.InCategory(legacyCategory)
            .Select(s => new RevoiceCandidate(s, ScoreRich(gmProgram, gmName, s)))
            .OrderByDescending(c => c.Score)
            .ToList();

        List<RevoiceCandidate> ranked;
        // A strong factory match (45 or more) keeps all factory sounds ahead of all legacy ones,
        // each group sorted on its own. Otherwise the two groups are merged by score. In the
        // strong case ranked[0] is factory[0], so the safe list always goes to the tail.
        if (factory.Count > 0 && factory[0].Score >= 45)
            ranked = factory.Concat(legacy).ToList();
        else
            ranked = factory.Concat(legacy).OrderByDescending(c => c.Score).ToList();

        // When both categories are empty, every non-drum sound in the database is scored instead.
        if (ranked.Count == 0)
            ranked = _db.Sounds
                .Where(s => !s.IsDrumKit)
                .Select(s => new RevoiceCandidate(s, ScoreRich(gmProgram, gmName, s)))
                .OrderByDescending(c => c.Score)
                .ToList();

        // Always guarantee the program's own GM program matches (as in safe mode) are present;
        // they go first if the best rich match is below 30.
        var safe = GetSafeCandidates(gmProgram).Where(candidate => !ranked.Any(c => c.Sound == candidate.Sound)).ToList();
        // Sounds are compared by record value equality, so safe candidates already ranked keep
        // their place. A score of 31 sits just over the 30 threshold that triggers the insert.
        if (ranked.Count == 0 || ranked[0].Score < 30)
            ranked.InsertRange(0, safe.Select(c => c with { Score = 31 }));
        else
            // If rich is high enough, add safe candidates with -1 just as a tail fallback.
            ranked.AddRange(safe.Select(c => c with { Score = -1 }));

        return ranked;
    }

    /// <summary>
    /// Adds name similarity (0..100) to bonuses and penalties: +15 when the normalized sound name
    /// contains the whole normalized GM name, +12 per shared signature keyword and +30 per hint
    /// token. Deductions apply for DNC (-6), legacy (-20) and conflicting acoustic/electric/synth
    /// wording.
    /// </summary>
    private static double ScoreRich(int gmProgram, string gmName, Pa5xSound sound)
    {
        double score = 0;
        score += NameSimilarity(gmName, sound.Name);
        var normGm = Normalize(gmName);
        var normSound = Normalize(sound.Name);
        if (normGm.Length > 0 && normSound.Contains(normGm)) score += 15;
        var trimmed = sound.Name.TrimEnd();
        // A standalone trailing 1, as in "Piano 1", gets +5, and a name with no trailing digit
        // gets +8. "Piano 2", "Piano11" or "Piano 11" get nothing.
        if (Regex.IsMatch(trimmed, @"\b1$")) score += 5;
        else if (!Regex.IsMatch(trimmed, @"\d$")) score += 8;
        if (sound.IsDnc) score -= 6;
        if (sound.IsLegacy) score -= 20;
        foreach (var keyword in GmReference.SignatureKeywords)
        {
            var kw = keyword.ToLowerInvariant();
            if (normGm.Contains(kw) && normSound.Contains(kw)) score += 12;
        }
        var instrumentWords = new[] { "acoustic", "electric", "synth" };
        var gmSides = instrumentWords.Where(g => normGm.Contains(g)).ToList();
        var soundSides = instrumentWords.Where(g => normSound.Contains(g)).ToList();
        // A GM name with exactly one of acoustic/electric/synth loses 15 when the sound names only
        // others, such as "electric bass" against "acoustic bass". A GM name with none loses 10 if
        // the sound says synth.
        if (gmSides.Count == 1 && soundSides.Count > 0 && !soundSides.Contains(gmSides[0])) score -= 15;
        if (gmSides.Count == 0 && soundSides.Contains("synth")) score -= 10;
        if (GmReference.RichHints.TryGetValue(gmProgram, out var tokens))
        {
            // Tokens are matched as substrings of the normalized name, so a hit inside a longer
            // word also adds 30.
            foreach (var token in tokens)
                if (normSound.Contains(token)) score += 30;
        }
        return score;
    }

    /// <summary>
    /// Blends weighted token overlap (60%) with edit similarity (40%), scaled to 0..100. For "grand
    /// piano" against "grand piano 2": shared weight 1 + 0.35 = 1.35 over a union of 1.5 gives 0.9.
    /// Levenshtein 2 over length 13 gives 0.846. The result is about 87.8.
    /// </summary>
    private static double NameSimilarity(string a, string b)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        var ta = na.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var tb = nb.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        double token;
        if (ta.Count == 0 || tb.Count == 0)
        {
            token = 0;
        }
        else
        {
            double shared = ta.Intersect(tb).Sum(TokenWeight);
            double total = ta.Union(tb).Sum(TokenWeight);
            token = total == 0 ? 0 : shared / total;
        }
        // Dividing by the longer length, at least 1, keeps edit in 0..1 and avoids dividing by
        // zero. Two empty names give edit 1.
        double edit = 1 - (double)Levenshtein(na, nb) / Math.Max(na.Length, Math.Max(nb.Length, 1));
        return (token * 0.6 + edit * 0.4) * 100;
    }

    private static double TokenWeight(string token)
    {
        // Bare numbers such as variant indexes weigh least.
        if (token.All(char.IsDigit)) return 0.15;
        if (GenericTokens.Contains(token)) return 0.35;
        return 1.0;
    }

    private static string Normalize(string s)
    {
        // Abbreviations are expanded while their dots are still present, then every
        // non-alphanumeric character becomes a space. For example, "El. Gtr Cln" becomes "electric
        // guitar clean".
        var cleaned = new string(s.ToLowerInvariant()
            .Replace("el.", "electric ").Replace("ac.", "acoustic ")
            .Replace("gtr", "guitar").Replace("org.", "organ ")
            .Replace("accord.", "accordion ").Replace("ovd", "overdrive")
            .Replace("dst", "distortion").Replace("cln", "clean")
            .Replace("&", " and ")
            .Select(c => char.IsLetterOrDigit(c) ? c : ' ')
            .ToArray());
        // Splitting and rejoining collapses runs of spaces. A standalone "ep" token expands to two
        // words.
        var words = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t == "ep" ? "electric piano" : t);
        return string.Join(' ', words);
    }

    private static int Levenshtein(string a, string b)
    {
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        // Only two rows of the distance table are kept, so memory grows with the length of b
        // alone.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        // After the final swap, the last computed row is in previous, which is why the result is
        // read from there.
        return previous[b.Length];
    }
}
