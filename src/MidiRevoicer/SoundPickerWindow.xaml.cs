/*
 * A dialog for choosing one sound from the database, filtered by a category combo and a free-text
 * search. Item 0 of the combo is the all-categories entry, and the distinct categories follow in
 * sorted order. ApplyFilter rebuilds the list whenever either filter changes. Selecting a sound
 * enables OK and, if a player was supplied, previews it on the given channel. OK or a double-click
 * stores SelectedSound and sets DialogResult.
 */
using Pa5xMapping;
using Wpf.Ui.Controls;

namespace MidiRevoicer;

/// <summary>Výběr konkrétního zvuku z databáze zvuků syntezátoru PA-5X.</summary>
public partial class SoundPickerWindow : FluentWindow
{
    private readonly SoundDatabase _db;
    private readonly PlayerService? _player;
    private readonly int _previewChannel;
    private readonly bool _previewDrums;
    public Pa5xSound? SelectedSound { get; private set; }

    public SoundPickerWindow(SoundDatabase db, Pa5xSound? current = null, string? preselectCategory = null,
        PlayerService? player = null, int previewChannel = 0, bool previewDrums = false)
    {
        InitializeComponent();
        _db = db;
        _player = player;
        _previewChannel = previewChannel;
        _previewDrums = previewDrums;

        CmbCategory.Items.Add(Loc.Instance["AllCategories"]);
        foreach (var cat in _db.Sounds.Select(s => s.Category).Distinct().OrderBy(c => c))
            CmbCategory.Items.Add(cat);

        // Otevři v kategorii aktuálního zvuku, jinak v předvolené, jinak "Vše".
        var initialCategory = current?.Category ?? preselectCategory;
        // IndexOf gives -1 for an unknown category. The check below also treats 0 as no match, so
        // both cases fall back to the all-categories entry.
        int idx = initialCategory is not null ? CmbCategory.Items.IndexOf(initialCategory) : -1;
        CmbCategory.SelectedIndex = idx > 0 ? idx : 0;

        // This call makes sure the list is filled whether or not the selection change above ran
        // the filter through its event.
        ApplyFilter();

        // Po naplnění seznamu vyber a zobraz aktuální zvuk.
        if (current is not null)
        {
            // The current sound is looked for only in the filtered list. Because the combo opened
            // on its category, it is normally present.
            if (ListSounds.ItemsSource is List<Pa5xSound> visible)
            {
                var found = visible.FirstOrDefault(s => s == current);
                if (found is not null)
                {
                    ListSounds.SelectedItem = found;
                    ListSounds.ScrollIntoView(found);
                }
            }
        }
    }

    private void ApplyFilter()
    {
        IEnumerable<Pa5xSound> q = _db.Sounds;
        // Index 0 means no category filter. Any higher index narrows the list to that exact
        // category.
        if (CmbCategory.SelectedIndex > 0 && CmbCategory.SelectedItem is string category)
            q = q.Where(s => s.Category == category);
        // The trimmed text matches either the name or the category, ignoring case. Text that is
        // empty after trimming applies no text filter.
        var query = TxtSearch.Text.Trim();
        if (query.Length > 0)
            q = q.Where(s => s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                          || s.Category.Contains(query, StringComparison.OrdinalIgnoreCase));
        // The result is turned into a List, which the constructor's type check relies on when it
        // reselects the current sound.
        ListSounds.ItemsSource = q.ToList();
    }

    private void CmbCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The event can fire while the list field is still null, so filtering is skipped then.
        if (ListSounds is not null) ApplyFilter();
    }

    private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

    private void ListSounds_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // OK stays disabled while nothing is selected, for example after a filter change empties
        // the selection.
        BtnOk.IsEnabled = ListSounds.SelectedItem is not null;
        if (ListSounds.SelectedItem is Pa5xSound sound)
            _player?.PreviewSound(sound, _previewChannel, _previewDrums);
    }

    private void ListSounds_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ListSounds.SelectedItem is Pa5xSound) Confirm();
    }

    private void BtnOk_Click(object sender, System.Windows.RoutedEventArgs e) => Confirm();

    private void Confirm()
    {
        SelectedSound = ListSounds.SelectedItem as Pa5xSound;
        // The dialog reports success only when a sound is actually selected.
        DialogResult = SelectedSound is not null;
    }

    private void BtnCancel_Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;
}
