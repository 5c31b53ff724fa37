/*
 * Holds one MIDI channel's state for the window: what the file contained, the sound it is remapped
 * to, volume, pan, transpose and live meter data. Setters go through Set, which notifies only on a
 * real change. Computed display properties are raised by hand from the setters they depend on.
 */
using System.ComponentModel;
using System.Windows.Media;
using Pa5xMapping;

namespace MidiRevoicer;

public static class TransposeValues
{
    /// <summary>移調の選択肢（-12〜+12 半音）</summary>
    public static readonly int[] All = Enumerable.Range(-12, 25).ToArray();
}

public sealed class ChannelRow : INotifyPropertyChanged
{
    public ChannelRow(int channel)
    {
        Channel = channel;
    }

    /// <summary>チャンネル番号（0-15）</summary>
    public int Channel { get; }

    /// <summary>表示用チャンネル番号（1-16）</summary>
    public int ChannelDisplay => Channel + 1;

    /// <summary>ドラムチャンネルか</summary>
    public bool IsDrums => Channel == 9;

    /// <summary>読み込んだファイルでの音色（0-127）。プログラムチェンジなしは-1</summary>
    public int OriginalProgram { get; set; } = -1;

    /// <summary>ノートオンの時刻（tick）</summary>
    public List<long> NoteTicks { get; } = new();

    /// <summary>選択中の割当候補の位置（未選択は-1）</summary>
    public int CandidateIndex { get; set; } = -1;

    private bool _hasData;
    /// <summary>読み込んだファイルにノートがあるか</summary>
    public bool HasData { get => _hasData; set => Set(ref _hasData, value); }

    /// <summary>読み込んだファイルの音色名</summary>
    public string OriginalName
    {
        get
        {
            // Rows without notes show nothing, and the drums row ignores its program number.
            if (!HasData) return "";
            if (IsDrums) return Loc.Instance["Drums"];
            // -1 means no program change was read; otherwise the program indexes the GM name
            // table.
            return OriginalProgram < 0
                ? Loc.Instance["NoProgramChange"]
                : GmReference.ProgramNames[OriginalProgram];
        }
    }

    private Pa5xSound? _mappedSound;
    /// <summary>この音に送る音（nullならそのまま）</summary>
    public Pa5xSound? MappedSound
    {
        get => _mappedSound;
        // The name and the colour both derive from the mapped sound, so they are raised even when
        // Set reports no change.
        set { Set(ref _mappedSound, value); OnPropertyChanged(nameof(MappedName)); OnPropertyChanged(nameof(FamilyBrush)); }
    }

    private MappingSource _mappingSource;
    public MappingSource Source
    {
        get => _mappingSource;
        set { Set(ref _mappingSource, value); OnPropertyChanged(nameof(SourceBadge)); }
    }
    /// <summary>割当結果の表示用バッジ（自動=⚙、手で決めたもの=✎）</summary>
    public string SourceBadge => Source switch
    {
        MappingSource.Auto => "⚙",
        MappingSource.Manual => "✎",
        _ => "",
    };

    private int _transpose;
    /// <summary>この音だけ半音単位で移調する（-12〜+12）</summary>
    public int Transpose { get => _transpose; set => Set(ref _transpose, value); }

    /// <summary>「♪」+ 音数（音がない行は空）</summary>
    public string NoteCountDisplay => HasData && NoteTicks.Count > 0 ? $"♪{NoteTicks.Count}" : "";

    /// <summary>音色名の色（送る音のカテゴリ、なければ元の音色のカテゴリ）</summary>
    public Brush FamilyBrush
    {
        get
        {
            // The mapped sound's category wins. Without one, a row with data falls back to Drum or
            // to the GM factory category of its program. A row with no program or no data stays
            // uncoloured.
            var category = MappedSound?.Category;
            if (category == null && HasData)
                category = IsDrums ? "Drum" : OriginalProgram >= 0 ? GmReference.GetFactoryCategory(OriginalProgram) : null;
            return FamilyColors.GetBrush(category);
        }
    }

    /// <summary>送る側の音色名</summary>
    public string MappedName => MappedSound?.Name ?? (HasData ? Loc.Instance["OriginalSound"] : "");

    /// <summary>割当候補リスト（ウィンドウ側で参照先を解決して渡す）</summary>
    public IReadOnlyList<RevoiceCandidate>? Candidates { get; set; }

    private double _volume = 100;
    /// <summary>音量（CC7）</summary>
    public double Volume
    {
        get => _volume;
        // The override flag is set only when the value actually changes, so assigning the current
        // value leaves the volume out of the export.
        set { if (Set(ref _volume, value)) VolumeOverridden = true; }
    }
    /// <summary>音量を手で変えたか</summary>
    public bool VolumeOverridden { get; set; }

    private double _pan = 64;
    /// <summary>パン（CC10）</summary>
    public double Pan
    {
        get => _pan;
        set
        {
            if (Set(ref _pan, value))
            {
                PanOverridden = true;
                OnPropertyChanged(nameof(PanDisplay));
            }
        }
    }
    /// <summary>パンの表示（L/C/R）</summary>
    public string PanDisplay
    {
        get
        {
            // Truncates first, so 63.7 becomes 63 and shows L1; 40 shows L24, 100 shows R36 and
            // exactly 64 shows C.
            int pan = (int)Pan;
            if (pan == 64) return "C";
            return pan < 64 ? $"L{64 - pan}" : $"R{pan - 64}";
        }
    }
    /// <summary>パンを手で変えたか</summary>
    public bool PanOverridden { get; set; }

    /// <summary>読み込んだファイルの音量・パンを設定する（変更扱いにしない）</summary>
    public void InitVolumePan(double volume, double pan)
    {
        // Writes the backing fields directly so the setters do not flag these file values as user
        // overrides, then raises the notifications by hand.
        _volume = volume;
        _pan = pan;
        VolumeOverridden = false;
        PanOverridden = false;
        OnPropertyChanged(nameof(Volume));
        OnPropertyChanged(nameof(Pan));
        OnPropertyChanged(nameof(PanDisplay));
    }

    private bool _isEditing;
    public bool IsEditing { get => _isEditing; set => Set(ref _isEditing, value); }

    private bool _isMuted;
    public bool IsMuted { get => _isMuted; set => Set(ref _isMuted, value); }

    private bool _isSolo;
    public bool IsSolo { get => _isSolo; set => Set(ref _isSolo, value); }

    private bool _isActive;
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

    private double _meterLevel;
    /// <summary>レベルメーターの値（0-127）</summary>
    public double MeterLevel
    {
        get => _meterLevel;
        set
        {
            if (Set(ref _meterLevel, value))
            {
                // Width and colour both derive from the level and are raised only when it changes.
                OnPropertyChanged(nameof(MeterWidth));
                OnPropertyChanged(nameof(MeterBrush));
            }
        }
    }
    /// <summary>メーターの幅（最大80）</summary>
    public double MeterWidth => MeterLevel / 127.0 * 80.0;

    static readonly Brush MeterGreen;
    static readonly Brush MeterAmber;
    static readonly Brush MeterOrange;

    static ChannelRow()
    {
        MeterGreen = new SolidColorBrush(Color.FromRgb(29, 158, 117));
        MeterAmber = new SolidColorBrush(Color.FromRgb(239, 159, 39));
        MeterOrange = new SolidColorBrush(Color.FromRgb(216, 90, 48));
        // Frozen brushes are read-only, so the three static instances can be shared by every row
        // and across threads.
        MeterGreen.Freeze();
        MeterAmber.Freeze();
        MeterOrange.Freeze();
    }

    /// <summary>メーターの色（大きいほど橙寄り）</summary>
    public Brush MeterBrush => MeterLevel > 110 ? MeterOrange : MeterLevel > 90 ? MeterAmber : MeterGreen;

    /// <summary>最後に発音があった時刻（UTC）</summary>
    public DateTime LastActivityUtc { get; set; }

    /// <summary>表示文字列の更新を通知する（言語切替時など）</summary>
    public void RaiseTextsChanged()
    {
        // Raises the computed text and colour properties, which have no setter of their own to
        // notify.
        OnPropertyChanged(nameof(OriginalName));
        OnPropertyChanged(nameof(MappedName));
        OnPropertyChanged(nameof(NoteCountDisplay));
        OnPropertyChanged(nameof(FamilyBrush));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Compares with the default equality for T and stores and notifies only on a change. It
    /// returns whether the value changed so callers can raise dependent properties. The property
    /// name comes from the calling member.
    /// </summary>
    bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
    void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
