/*
 * Holds one lyric row's time, type and text, and raises PropertyChanged only when IsCurrent
 * changes; the other properties send no notification.
 */
using System.ComponentModel;

namespace MidiRevoicer;

public sealed class LyricRow : INotifyPropertyChanged
{
    public string TimeText { get; set; } = "1:1:0";

    public string TypeName { get; set; } = "Lyric";

    public string Text { get; set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isCurrent;
    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            // Setting IsCurrent to the value it already has returns early, so no PropertyChanged
            // event is raised.
            if (_isCurrent == value)
            {
                return;
            }

            _isCurrent = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrent)));
        }
    }
}
