/*
 * Code-behind for a WPF settings page bound to a SettingsViewModel, adding what the bindings alone
 * don't cover: section switching, unsaved-change prompts, start image import, nickname uniqueness
 * checks, adding, deleting and drag-and-drop reordering of players, and a color picker. Saving,
 * cancelling and leaving all go through the view model's SaveAsync and LoadAsync, while changes
 * made in code call MarkDirty so IsDirty reflects them. Drag state is set on mouse down and
 * cleared on mouse up or once a drag starts. Nickname edit state is captured when an edit begins
 * and used when it ends.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using LigaTipper.Infrastructure.Models;
using LigaTipper.UI.ViewModels;

namespace LigaTipper.UI.Views;

public partial class SettingsPage : Page
{
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Player under the mouse when the left button went down on a grid row; it stays set only until
    /// the button is released or a drag actually starts.
    /// </summary>
    private Mitspieler? _draggedPlayer;
    /// <summary>
    /// Player whose Nickname cell is being edited, with its nickname from when the edit began;
    /// CellEditEnding uses this pair to restore the old value when the new one is a duplicate.
    /// </summary>
    private Mitspieler? _editingNicknamePlayer;
    private string? _nicknameBeforeEdit;
    /// <summary>
    /// Position relative to MitspielerGrid, used to measure how far the mouse moved before a drag
    /// is started.
    /// </summary>
    private Point _dragStartPoint;

    public SettingsPage(SettingsViewModel vm)
    {
        InitializeComponent();
        LoadVersionInformation();
        _vm = vm;
        DataContext = _vm;
        // The page always opens on the General section.
        ShowSection(GeneralSection, GeneralButton);
    }

    /// <summary>
    /// Reads the last update date from the first three parts of the file version, read as two-digit
    /// year, month and day; if the file version is missing, has fewer than three parts or doesn't
    /// fit that pattern, "Unbekannt" is shown.
    /// </summary>
    private void LoadVersionInformation()
    {
        var assemblyVersion = typeof(SettingsPage).Assembly.GetName().Version;
        // Version.Build is -1 when the version has only two parts, so Math.Max turns version 1.2
        // into "1.2.0" instead of "1.2.-1".
        ApplicationVersionText.Text = assemblyVersion is null
            ? "Unbekannt"
            : $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{Math.Max(0, assemblyVersion.Build)}";

        // The running executable's path is preferred, and the assembly location is used when
        // ProcessPath is null.
        var versionParts = System.Diagnostics.FileVersionInfo
            .GetVersionInfo(Environment.ProcessPath ?? typeof(SettingsPage).Assembly.Location)
            .FileVersion?
            .Split('.');

        if (versionParts is not null
            && versionParts.Length >= 3
            && DateOnly.TryParseExact(
                string.Join('.', versionParts.Take(3)),
                "yy.MM.dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var updateDate))
        {
            LastUpdateText.Text = updateDate.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
            return;
        }

        LastUpdateText.Text = "Unbekannt";
    }

    /// <summary>
    /// Runs on every Loaded event, so returning to the page reloads the settings from the view
    /// model.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
            await _vm.LoadAsync();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        await SaveSettingsAsync(showSuccessMessage: true);
    }

    /// <summary>
    /// Returns true when the caller may leave the page. Yes saves, No discards by reloading, and
    /// Cancel or closing the box returns false. When the app is closing, the reload is skipped
    /// because the page is going away.
    /// </summary>
    public async Task<bool> ConfirmLeaveAsync(bool isClosing = false)
    {
        if (!_vm.IsDirty)
            return true;

        var result = MessageBox.Show(
            "Die Einstellungen wurden geändert.\nSollen die Änderungen gespeichert werden?",
            "Ungespeicherte Einstellungen",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
            return await SaveSettingsAsync(showSuccessMessage: false, reloadAfterSave: !isClosing);

        if (result == MessageBoxResult.No)
        {
            if (!isClosing)
                await _vm.LoadAsync();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false after showing the error when anything in the save path throws, so
    /// ConfirmLeaveAsync keeps the user on the page.
    /// </summary>
    private async Task<bool> SaveSettingsAsync(bool showSuccessMessage, bool reloadAfterSave = true)
    {
        // The open cell and then its row are committed first, so text still being typed reaches
        // the Mitspieler objects before SaveAsync runs.
        MitspielerGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        MitspielerGrid.CommitEdit(DataGridEditingUnit.Row, true);

        try
        {
            await _vm.SaveAsync();
            // Navigation visibility is refreshed only when the page is hosted in a MainWindow.
            if (Window.GetWindow(this) is MainWindow mainWindow)
                mainWindow.UpdateNavigationVisibility();
            if (reloadAfterSave)
                await _vm.LoadAsync();

            if (showSuccessMessage)
                SettingsNotification.ShowMessage("Einstellungen gespeichert.", TimeSpan.FromSeconds(4));

            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Die Einstellungen konnten nicht gespeichert werden.\n" + ex.Message,
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Copies the chosen image into LocalApplicationData\LigaTipper\Images under its own file name,
    /// overwriting any file with that name, and stores the copy's path in the view model.
    /// </summary>
    private void ChooseStartImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Startbild auswählen",
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.bmp|Alle Dateien|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var imageDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LigaTipper",
                "Images");

            Directory.CreateDirectory(imageDirectory);

            var targetPath = Path.Combine(
                imageDirectory,
                Path.GetFileName(dialog.FileName));

            // Full paths are compared case-insensitively, so picking a file that is already in the
            // image folder skips the copy instead of copying the file onto itself.
            if (!string.Equals(
                    Path.GetFullPath(dialog.FileName),
                    Path.GetFullPath(targetPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(dialog.FileName, targetPath, overwrite: true);
            }

            _vm.CustomStartImagePath = targetPath;
            _vm.MarkDirty();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Das Startbild konnte nicht übernommen werden.\n" + ex.Message,
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Puts the start image settings back to their default values: no custom image, size 300,
    /// opacity 0.25 and no use as a background.
    /// </summary>
    private void ResetStartImage_Click(object sender, RoutedEventArgs e)
    {
        _vm.CustomStartImagePath = string.Empty;
        _vm.StartImageSize = 300;
        _vm.StartImageOpacity = 0.25;
        _vm.StartImageAsBackground = false;
    }

    /// <summary>
    /// Discards unsaved changes by reloading the stored settings.
    /// </summary>
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        await _vm.LoadAsync();
    }

    private void MitspielerGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // The state is captured only for the column with the header "Nickname"; edits in any other
        // column clear it.
        _editingNicknamePlayer = e.Column.Header as string == "Nickname"
            ? e.Row.Item as Mitspieler
            : null;
        _nicknameBeforeEdit = _editingNicknamePlayer?.Mitspielername;
    }

    private void MitspielerGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit)
            return;

        if (e.Column.Header as string == "Nickname"
            && e.EditingElement is TextBox textBox
            && e.Row.Item is Mitspieler player)
        {
            var nickname = textBox.Text.Trim();
            // The value captured when the edit began is used for the same player; otherwise the
            // player's current nickname serves as the fallback.
            var previousNickname = _editingNicknamePlayer == player
                ? _nicknameBeforeEdit
                : player.Mitspielername;
            // Rejects a trimmed nickname that differs from the previous one, isn't blank and
            // matches another player's trimmed nickname ignoring case. For example, "max " is
            // rejected when another player is "Max". A blank nickname and a player's own name are
            // never rejected.
            if (!string.Equals(previousNickname?.Trim(), nickname, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(nickname)
                && _vm.Mitspielers.Any(other =>
                    other != player && string.Equals(other.Mitspielername?.Trim(), nickname, StringComparison.OrdinalIgnoreCase)))
            {
                player.Mitspielername = previousNickname;
                // The grid writes the editing text to the player after this event, so the text
                // is reset too.
                textBox.Text = previousNickname;
                SettingsNotification.ShowMessage(
                    $"Der Nickname „{nickname}” ist bereits vergeben.",
                    TimeSpan.FromSeconds(4));
                _editingNicknamePlayer = null;
                _nicknameBeforeEdit = null;
                return;
            }
            // The trimmed value goes to both the player and the editing text box, so the grid's
            // own write-back can't restore surrounding spaces.
            player.Mitspielername = nickname;
            textBox.Text = nickname;
        }

        _editingNicknamePlayer = null;
        _nicknameBeforeEdit = null;
        // A committed edit in any column flags the settings as changed.
        _vm.MarkDirty();
    }

    private void NumericTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Empty or whitespace-only numeric input becomes "0" when the box loses focus.
        if (sender is TextBox tb && string.IsNullOrWhiteSpace(tb.Text))
            tb.Text = "0";
    }

    /// <summary>
    /// Only removes the player from the view model's collection after confirmation; per the
    /// message, the change is kept only after saving.
    /// </summary>
    private void DeletePlayer_Click(object sender, RoutedEventArgs e)
    {
        if (MitspielerGrid.SelectedItem is not Mitspieler player)
        {
            MessageBox.Show(
                "Bitte wähle zuerst einen Mitspieler aus.",
                "Mitspieler löschen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Name shown in the prompt: the nickname, then the long name, then a generic label.
        var playerName = player.Mitspielername ?? player.MitSpielernameLang ?? "Mitspieler";
        var confirmed = MessageBox.Show(
            $"Soll „{playerName}“ einschließlich seiner Tipps, Zusatztipps und Grafikdaten gelöscht werden? Die Änderung wird mit „Speichern“ übernommen.",
            "Mitspieler löschen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmed == MessageBoxResult.Yes)
            _vm.Mitspielers.Remove(player);
    }

    private void AddPlayer_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets the next free player number and the existing nicknames. The new player
        // is added, selected and scrolled into view only when the dialog returns true with a
        // player.
        var dialog = new AddMitspielerWindow(
            _vm.GetNextAvailableMitspielerNr(),
            _vm.Mitspielers.Select(player => player.Mitspielername))
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() != true || dialog.CreatedPlayer is not { } player)
            return;

        _vm.Mitspielers.Add(player);
        MitspielerGrid.SelectedItem = player;
        MitspielerGrid.ScrollIntoView(player);
    }

    private void PlayersSection_Click(object sender, RoutedEventArgs e)
    {
        ShowSection(PlayersSection, PlayersButton);
    }

    private void MitspielerGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        // Presses on buttons or text boxes inside the grid never arm a drag, so those controls
        // keep their normal click and edit behavior.
        if (FindParent<Button>(source) is not null || FindParent<TextBoxBase>(source) is not null)
        {
            _draggedPlayer = null;
            return;
        }

        var row = FindParent<DataGridRow>(source);
        _draggedPlayer = row?.Item as Mitspieler;
        if (_draggedPlayer is not null)
            _dragStartPoint = e.GetPosition(MitspielerGrid);
    }

    private void MitspielerGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _draggedPlayer = null;
    }

    private void MitspielerGrid_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedPlayer is null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var currentPoint = e.GetPosition(MitspielerGrid);
        // A drag starts only once the mouse has moved at least the system minimum drag distance on
        // either axis; smaller movements leave the press armed.
        if (Math.Abs(currentPoint.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(currentPoint.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var draggedPlayer = _draggedPlayer;
        // The armed player is cleared before DoDragDrop, which runs until the drop ends, so later
        // mouse moves can't start a second drag.
        _draggedPlayer = null;
        DragDrop.DoDragDrop(MitspielerGrid, draggedPlayer, DragDropEffects.Move);
    }

    private void MitspielerGrid_DragOver(object sender, DragEventArgs e)
    {
        // A move is offered only when the data is a Mitspieler and the pointer is over a grid row;
        // Handled stops the default handling from changing the effect.
        e.Effects = e.Data.GetDataPresent(typeof(Mitspieler))
            && FindParent<DataGridRow>(e.OriginalSource as DependencyObject) is not null
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void MitspielerGrid_Drop(object sender, DragEventArgs e)
    {
        var targetRow = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
        if (e.Data.GetData(typeof(Mitspieler)) is not Mitspieler sourcePlayer
            || targetRow?.Item is not Mitspieler targetPlayer)
        {
            return;
        }

        // If either commit fails, the drop is abandoned so the reorder doesn't run while an edit
        // is still open.
        if (!MitspielerGrid.CommitEdit(DataGridEditingUnit.Cell, true)
            || !MitspielerGrid.CommitEdit(DataGridEditingUnit.Row, true))
        {
            e.Handled = true;
            return;
        }

        var position = e.GetPosition(targetRow);
        // Dropping on the lower half of the target row places the player after it. For a 30-pixel
        // row, Y = 15 means after and Y = 14.9 means before.
        var moveAfter = position.Y >= targetRow.ActualHeight / 2d;
        // When MoveMitspieler returns false, nothing is marked dirty and the grid isn't redrawn.
        if (_vm.MoveMitspieler(sourcePlayer, targetPlayer, moveAfter))
        {
            _vm.MarkDirty();
            MitspielerGrid.Items.Refresh();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Walks up from the element itself and returns the first element of type T, or null if none is
    /// found. Content elements such as text runs aren't visuals, so their parent comes from
    /// ContentOperations; VisualTreeHelper.GetParent throws for non-visual elements.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? element)
        where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T typed)
                return typed;

            element = element is ContentElement contentElement
                ? ContentOperations.GetParent(contentElement)
                : VisualTreeHelper.GetParent(element);
        }

        return null;
    }

    private void PointsSection_Click(object sender, RoutedEventArgs e)
    {
        ShowSection(PointsSection, PointsButton);
    }

    private void WinningsSection_Click(object sender, RoutedEventArgs e)
    {
        ShowSection(WinningsSection, WinningsButton);
    }

    private void GeneralSection_Click(object sender, RoutedEventArgs e)
    {
        ShowSection(GeneralSection, GeneralButton);
    }

    private void PickColor_Click(object sender, RoutedEventArgs e)
    {
        // The player is taken from the button's Tag.
        if (sender is not Button button || button.Tag is not Mitspieler player)
            return;

        var dialog = new ColorPickerWindow(GetMediaColor(player.Farbe))
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() != true || dialog.SelectedColor is not Color selectedColor)
            return;

        // Farbe is stored as a decimal number with red in the lowest byte, green in the next and
        // blue in the third. For example, R 255, G 128, B 0 gives 255 + 128 × 256 = 33023, stored
        // as "33023".
        var color = (uint)(selectedColor.R | (selectedColor.G << 8) | (selectedColor.B << 16));
        player.Farbe = color.ToString(CultureInfo.InvariantCulture);
        _vm.MarkDirty();
        MitspielerGrid.Items.Refresh();
    }

    /// <summary>
    /// Reverses the packing used by PickColor for numeric text. Other text is tried as a WPF color
    /// string, and white is returned when both attempts fail.
    /// </summary>
    private static Color GetMediaColor(string colorText)
    {
        if (uint.TryParse(colorText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var color))
        {
            return Color.FromRgb(
                (byte)(color & 0xFF),
                (byte)((color >> 8) & 0xFF),
                (byte)((color >> 16) & 0xFF));
        }

        try
        {
            if (ColorConverter.ConvertFromString(colorText) is Color parsedColor)
                return parsedColor;
        }
        catch (FormatException)
        {
        }

        return Colors.White;
    }

    /// <summary>
    /// Collapses all four sections and shows only the requested one. Every tab button is reset to a
    /// transparent background with a translucent white border. The active button's background comes
    /// from a resource reference, so it follows changes to that theme brush.
    /// </summary>
    private void ShowSection(UIElement section, Button activeButton)
    {
        PlayersSection.Visibility = Visibility.Collapsed;
        PointsSection.Visibility = Visibility.Collapsed;
        WinningsSection.Visibility = Visibility.Collapsed;
        GeneralSection.Visibility = Visibility.Collapsed;
        section.Visibility = Visibility.Visible;

        foreach (var button in new[] { PlayersButton, PointsButton, WinningsButton, GeneralButton })
        {
            button.Background = Brushes.Transparent;
            button.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        }
        activeButton.SetResourceReference(Control.BackgroundProperty, "ThemeTabSelectedBackgroundBrush");
        activeButton.BorderBrush = Brushes.White;
    }
}
