/*
 * Lets the user edit a playback queue in a separate window: files chosen in a multi-select dialog
 * are appended, selected entries are removed, and the whole list can be cleared. The collection
 * belongs to the caller and is changed in place, so the caller sees every edit. Playing an entry
 * and toggling auto-advance are not handled here; they are passed back through the two callbacks
 * given to the constructor.
 */
using System.Collections.ObjectModel;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace MidiRevoicer;

/// <summary>Správa fronty přehrávání — otevře se z ikony seznamu.</summary>
public partial class PlaylistWindow : FluentWindow
{
    private readonly ObservableCollection<QueueItem> _queue;
    private readonly Action<string> _onPlayRequested;
    private readonly Action<bool> _onAutoAdvanceChanged;

    public PlaylistWindow(ObservableCollection<QueueItem> queue, bool autoAdvance,
        Action<string> onPlayRequested, Action<bool> onAutoAdvanceChanged)
    {
        InitializeComponent();
        _queue = queue;
        _onPlayRequested = onPlayRequested;
        _onAutoAdvanceChanged = onAutoAdvanceChanged;

        ListQueue.ItemsSource = _queue;
        // The initial state is set before the handlers are attached, so restoring it does not call
        // back into the owner.
        ChkAutoAdvance.IsChecked = autoAdvance;
        ChkAutoAdvance.Checked += (_, _) => _onAutoAdvanceChanged(true);
        ChkAutoAdvance.Unchecked += (_, _) => _onAutoAdvanceChanged(false);
    }

    private void BtnAddFiles_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = Loc.Instance["MidiFilter"],
            Multiselect = true,
        };
        // A cancelled dialog returns false or null, and only true goes on to add files.
        if (dlg.ShowDialog() != true) return;
        foreach (var path in dlg.FileNames)
            _queue.Add(new QueueItem(path));
    }

    private void BtnRemove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // toList — nelze mazat, přes Items kolekci s výběrem
        foreach (QueueItem item in ListQueue.SelectedItems.Cast<QueueItem>().ToList())
            _queue.Remove(item);
    }

    private void BtnClear_Click(object sender, System.Windows.RoutedEventArgs e) => _queue.Clear();

    private void BtnPlaySelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ListQueue.SelectedItem is QueueItem item)
            _onPlayRequested(item.FullPath);
    }

    /// <summary>
    /// A double-click does the same as the play button.
    /// </summary>
    private void ListQueue_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ListQueue.SelectedItem is QueueItem item)
            _onPlayRequested(item.FullPath);
    }
}
