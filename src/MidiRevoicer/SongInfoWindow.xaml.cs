using Wpf.Ui.Controls;

namespace MidiRevoicer;

/// <summary>Plovoucí panel s informacemi o skladbě (název + řádky) v horní části hlavního okna.</summary>
public partial class SongInfoWindow : FluentWindow
{
    public SongInfoWindow()
    {
        InitializeComponent();
    }

    public void UpdateContent(string songName, IEnumerable<string> lines)
    {
        TxtSongName.Text = songName;
        // The sequence is copied into a list, so it is enumerated only once.
        Lines.ItemsSource = lines.ToList();
    }

    /// <summary>Zarovná panel k pravému okraji vlastníka, kousek pod jeho horní hranu.</summary>
    public void PositionNearOwner()
    {
        if (Owner is null) return;
        // For example, an owner at Left 100 with Width 800 and a panel Width of 300 gives Left
        // 576.
        Left = Owner.Left + Owner.Width - Width - 24;
        Top = Owner.Top + 90;
    }
}
