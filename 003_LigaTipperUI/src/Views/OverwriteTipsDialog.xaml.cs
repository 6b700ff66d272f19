using System.Windows;

namespace LigaTipper.UI.Views;

/// <summary>
/// Asks which of a tip file's tippers with stored tips get their tips replaced. Cancel, like
/// closing the window, skips the file.
/// </summary>
public partial class OverwriteTipsDialog : Window
{
    private readonly List<TipperRow> _rows;

    public OverwriteTipsDialog(IReadOnlyList<(int PlayerId, string Name)> existingTippers)
    {
        InitializeComponent();
        // Every tipper starts checked.
        _rows = existingTippers
            .Select(tipper => new TipperRow { PlayerId = tipper.PlayerId, Name = tipper.Name, IsSelected = true })
            .ToList();
        TippersList.ItemsSource = _rows;
    }

    /// <summary>
    /// True when the checked tippers are overwritten, false when every stored tip is kept.
    /// </summary>
    public bool OverwriteSelectedTippers { get; private set; }

    public IReadOnlyList<int> SelectedPlayerIds { get; private set; } = [];

    private void Overwrite_Click(object sender, RoutedEventArgs e)
    {
        OverwriteSelectedTippers = true;
        SelectedPlayerIds = _rows.Where(row => row.IsSelected).Select(row => row.PlayerId).ToList();
        DialogResult = true;
    }

    private void KeepAll_Click(object sender, RoutedEventArgs e)
    {
        OverwriteSelectedTippers = false;
        SelectedPlayerIds = [];
        DialogResult = true;
    }

    private sealed class TipperRow
    {
        public int PlayerId { get; init; }

        public string Name { get; init; } = string.Empty;

        public bool IsSelected { get; set; }
    }
}
