/*
 * Code-behind for the tipping page, which wires buttons and dialogs to a TipViewModel that does
 * the loading, importing and exporting. On load it fills the matchday list, shows the web-file
 * button only when the view model says so, and restores the last used matchday. The import
 * handlers share one pattern: show a wait cursor and disable the clicked button, run the import,
 * refresh the view model for the matchday, then undo the cursor and button in a finally block. The
 * export handlers write a file for the selected matchday, and one of them also opens a mail draft.
 * Edits go through modal windows built from the service provider, and the overview reloads only
 * when such a window returns true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using LigaTipper.UI.ViewModels;
using LigaTipper.UI.Helper;
using LigaTipper.Domain.Entities;

namespace LigaTipper.UI.Views;

public partial class TipPage : Page
{
    /// <summary>
    /// The single view model, also set as DataContext, so bindings and code-behind act on the same
    /// state.
    /// </summary>
    private readonly TipViewModel _vm;
    /// <summary>
    /// Kept so child windows can be built with ActivatorUtilities, with their other constructor
    /// arguments resolved from this provider.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public TipPage(TipViewModel vm, IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _vm = vm;
        _serviceProvider = serviceProvider;
        DataContext = _vm;
        // Loaded fires each time the page enters a visual tree, so the setup in TipPage_Loaded can
        // run more than once.
        Loaded += TipPage_Loaded;
    }

    private async void TipPage_Loaded(object sender, RoutedEventArgs e)
    {
        // PlayersPerRow aus App.UserSettings laden
        _vm.RefreshPlayersPerRowFromSettings();

        // Must finish before the checks below, because they read Spieltage.
        await _vm.LoadAvailableMatchdaysAsync();
        WebFileButton.Visibility = await _vm.HasRalnolioWebImportTipperAsync()
            ? Visibility.Visible
            : Visibility.Collapsed;

        // A saved value wins only when it is positive and exists in the list. For example, saved 5
        // with a list of 1–4 falls back to the first entry, and an empty list leaves the selection
        // unchanged.
        int savedMatchday = App.UserSettings.SelectedMatchday;
        if (savedMatchday > 0 && _vm.Spieltage.Any(m => m.Matchday == savedMatchday))
            _vm.SelectedMatchday = savedMatchday;
        else if (_vm.Spieltage.Any())
            _vm.SelectedMatchday = _vm.Spieltage.First().Matchday;
    }

    private async void WebImportButton_Click(object sender, RoutedEventArgs e)
    {
        // The previous cursor is captured so the finally block can restore it, even after the
        // early return for an invalid matchday.
        var prevCursor = Mouse.OverrideCursor;
        var btn = sender as Button;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Disabling the sender blocks a second click while the await is pending. The cast is
            // null-safe in case the handler is wired to a non-Button.
            if (btn != null) btn.IsEnabled = false;

            int matchday = _vm.SelectedMatchday;
            if (matchday <= 0)
            {
                MessageBox.Show("Kein gültiger Spieltag gefunden.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var success = await _vm.WebImportAsync(matchday);
            if (success)
            {
                // The view model is refreshed only after a successful import, so a failed import
                // leaves the displayed data as it was.
                await _vm.RefreshAfterImportAsync(matchday);
                ImportNotification.ShowMessage("Tipps erfolgreich importiert.");
            }
            else
            {
                ImportNotification.ShowMessage("Import fehlgeschlagen.");
            }
        }
        finally
        {
            Mouse.OverrideCursor = prevCursor;
            if (btn != null) btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same flow as WebImportButton_Click, but it calls ResultImportAsync and shows result-specific
    /// messages.
    /// </summary>
    private async void ResultImportButton_Click(object sender, RoutedEventArgs e)
    {
        var prevCursor = Mouse.OverrideCursor;
        var btn = sender as Button;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            if (btn != null) btn.IsEnabled = false;

            int matchday = _vm.SelectedMatchday;
            if (matchday <= 0)
            {
                MessageBox.Show("Kein gültiger Spieltag gefunden.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var success = await _vm.ResultImportAsync(matchday);
            if (success)
            {
                await _vm.RefreshAfterImportAsync(matchday);
                ImportNotification.ShowMessage("Ergebnisse erfolgreich importiert.");
            }
            else
            {
                ImportNotification.ShowMessage("Ergebnisimport fehlgeschlagen.");
            }
        }
        finally
        {
            Mouse.OverrideCursor = prevCursor;
            if (btn != null) btn.IsEnabled = true;
        }
    }

    private async void LocalImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "XML Dateien|*.xml|Alle Dateien|*.*",
            Title = "Spieltag XML auswählen",
            Multiselect = true
        };

        // The file dialog runs before the cursor and button are changed, so cancelling leaves the
        // UI untouched.
        if (dlg.ShowDialog() != true)
            return;

        var prevCursor = Mouse.OverrideCursor;
        var btn = sender as Button;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            if (btn != null) btn.IsEnabled = false;

            var importedFiles = new List<string>();
            var failedFiles = new List<string>();

            foreach (var fileName in dlg.FileNames)
            {
                try
                {
                    var existingTippers = await _vm.GetExistingTippersAsync(fileName);
                    // null is passed when the file names no existing tippers. Otherwise a set of
                    // player ids is built below and handed to ImportFromFileAsync.
                    IReadOnlySet<int>? replacementPlayerIds = null;

                    // When the only existing tipper is the user's own selected tipper, it is
                    // replaced without asking.
                    if (existingTippers.Count == 1 && existingTippers[0].PlayerId == App.UserSettings.SelectedTipperId)
                    {
                        replacementPlayerIds = new HashSet<int> { App.UserSettings.SelectedTipperId };
                    }
                    else if (existingTippers.Count > 0)
                    {
                        var overwriteDialog = new OverwriteTipsDialog(existingTippers)
                        {
                            Owner = Window.GetWindow(this)
                        };
                        // The wait cursor is cleared while the modal dialog is open and set again
                        // after either outcome.
                        Mouse.OverrideCursor = null;
                        if (overwriteDialog.ShowDialog() != true)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                            // A cancelled dialog skips this file. It is added to neither list, so
                            // it is not reported as a failure.
                            continue;
                        }

                        Mouse.OverrideCursor = Cursors.Wait;
                        // When OverwriteSelectedTippers is false an empty set is passed, which
                        // differs from the null used when no tippers existed.
                        replacementPlayerIds = overwriteDialog.OverwriteSelectedTippers
                            ? overwriteDialog.SelectedPlayerIds.ToHashSet()
                            : new HashSet<int>();
                    }

                    var result = await _vm.ImportFromFileAsync(fileName, replacementPlayerIds);
                    if (result)
                        importedFiles.Add(fileName);
                    else
                        failedFiles.Add(Path.GetFileName(fileName));
                }
                catch (Exception ex)
                {
                    // The per-file catch lets the loop go on to the remaining files. The message
                    // carries the file name plus the exception text.
                    failedFiles.Add($"{Path.GetFileName(fileName)} ({ex.Message})");
                }
            }

            if (importedFiles.Count > 0)
            {
                // The refresh target falls back from the selected matchday to the saved one and
                // then to 1. For example, selected 0 and saved 0 refreshes matchday 1.
                int importedMatchday = _vm.SelectedMatchday > 0 ? _vm.SelectedMatchday : App.UserSettings.SelectedMatchday;
                // Pass the currently selected matchday so the UI updates correctly after import
                await _vm.RefreshAfterImportAsync(importedMatchday > 0 ? importedMatchday : 1);
            }

            // With no failures the short message is used even if files were skipped. For example,
            // 3 files with one skipped and two imported reads "2 Tippdatei(en) erfolgreich
            // importiert."
            var statusMessage = failedFiles.Count == 0
                ? $"{importedFiles.Count} Tippdatei(en) erfolgreich importiert."
                : $"{importedFiles.Count} von {dlg.FileNames.Length} Tippdatei(en) importiert. Fehler: {string.Join(", ", failedFiles)}";

            ImportNotification.ShowMessage(statusMessage, TimeSpan.FromSeconds(8));
        }
        finally
        {
            Mouse.OverrideCursor = prevCursor;
            if (btn != null) btn.IsEnabled = true;
        }
    }

    private async void SendTippsButton_Click(object sender, RoutedEventArgs e)
    {
        // The matchday is checked before any folder is created or dialog opened.
        int matchday = _vm.SelectedMatchday;
        if (matchday <= 0)
        {
            ImportNotification.ShowMessage("Bitte zuerst einen gültigen Spieltag auswählen.");
            return;
        }

        try
        {
            var baseFolder = Path.Combine(AppContext.BaseDirectory, "Ausgang");
            // Creates the Ausgang folder under the application directory if it is missing, so it
            // can serve as the dialog's starting folder.
            Directory.CreateDirectory(baseFolder);

            var tipperName = _vm.TipperName;
            // Each character that is invalid in a file name is replaced with '_', so a tipper name
            // can be used in the suggested file name.
            var safeTipperName = string.Concat(tipperName.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
            var dlg = new SaveFileDialog
            {
                InitialDirectory = baseFolder,
                Title = "Tippdatei für den E-Mail-Versand speichern",
                CheckPathExists = true,
                DefaultExt = ".xml",
                AddExtension = true,
                Filter = "LT 3.0 Format (*.xml)|*.xml|LT 2.0 Format (*.dat)|*.dat",
                FilterIndex = 1,
                RestoreDirectory = true,
                FileName = $"{matchday:00}_{safeTipperName}_Spieltag.xml"
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                return;

            // The extension comes from the chosen filter, not from what was typed. Picking the
            // second filter with "tipps.xml" gives "tipps.dat".
            var selectedExtension = dlg.FilterIndex == 2 ? ".dat" : ".xml";
            var outputPath = Path.ChangeExtension(dlg.FileName, selectedExtension);
            // The file is written before the draft is opened, so the path handed to
            // MailDraftHelper points to an existing file.
            await _vm.ExportMatchdayAsync(matchday, outputPath);

            var recipient = await _vm.GetTipSubmissionEmailAddressAsync();
            string subject = $"Tipps für den {matchday}. Spieltag von {tipperName}";
            string body = $"Hallo,\r\n\r\nanbei die Tipps für den {matchday}. Spieltag.\r\n\r\nViele Grüße\r\n{tipperName}";

            MailDraftHelper.OpenDraft(recipient, subject, body, outputPath);
            ImportNotification.ShowMessage("E-Mail-Entwurf geöffnet. Bitte im Mailprogramm prüfen und senden.", TimeSpan.FromSeconds(6));
        }
        catch (Exception ex)
        {
            ImportNotification.ShowMessage("Tippmail konnte nicht vorbereitet werden: " + ex.Message, TimeSpan.FromSeconds(6));
        }
    }

    /// <summary>
    /// Same export steps as SendTippsButton_Click, without the tipper name in the file name and
    /// without a mail draft.
    /// </summary>
    private async void CreateTippsButton_Click(object sender, RoutedEventArgs e)
    {
        int matchday = _vm.SelectedMatchday;
        if (matchday <= 0)
        {
            ImportNotification.ShowMessage("Bitte zuerst einen gültigen Spieltag auswählen.");
            return;
        }

        try
        {
            var baseFolder = Path.Combine(AppContext.BaseDirectory, "Ausgang");
            Directory.CreateDirectory(baseFolder);

            var dlg = new SaveFileDialog
            {
                InitialDirectory = baseFolder,
                Title = "Tippdatei speichern",
                CheckPathExists = true,
                DefaultExt = ".xml",
                AddExtension = true,
                Filter = "LT 3.0 Format (*.xml)|*.xml|LT 2.0 Format (*.dat)|*.dat",
                FilterIndex = 1,
                RestoreDirectory = true,
                FileName = $"{matchday:00}_Spieltag.xml"
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                return;

            var selectedExtension = dlg.FilterIndex == 2 ? ".dat" : ".xml";
            var outputPath = Path.ChangeExtension(dlg.FileName, selectedExtension);
            await _vm.ExportMatchdayAsync(matchday, outputPath);
            ImportNotification.ShowMessage("Tippdatei wurde erstellt.");
        }
        catch (Exception ex)
        {
            ImportNotification.ShowMessage("Tippdatei konnte nicht erstellt werden: " + ex.Message, TimeSpan.FromSeconds(6));
        }
    }

    private async void TipperName_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold a Player and a matchday must be selected. Otherwise the click
        // is ignored.
        if (sender is not Button { Tag: Player player } || _vm.SelectedMatchday <= 0)
            return;

        // Player, matchday and the current rows' matches are passed explicitly, and any further
        // constructor parameters come from the service provider.
        var dialog = ActivatorUtilities.CreateInstance<TipEntryWindow>(
            _serviceProvider,
            player,
            _vm.SelectedMatchday,
            _vm.MatchRows.Select(row => row.Match).ToList());
        dialog.Owner = Window.GetWindow(this);
        // The window loads its data before it is shown modally.
        await dialog.LoadAsync();

        if (dialog.ShowDialog() == true)
            await _vm.LoadTipOverviewAsync(_vm.SelectedMatchday);
    }

    private async void EditResults_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedMatchday <= 0) return;

        // Built like the tip window, but without a player, and ShowDialog is called without a
        // prior LoadAsync.
        var resultDlg = ActivatorUtilities.CreateInstance<ResultEntryWindow>(
            _serviceProvider,
            _vm.SelectedMatchday,
            _vm.MatchRows.Select(r => r.Match).ToList());
        resultDlg.Owner = Window.GetWindow(this);
        if (resultDlg.ShowDialog() == true)
            await _vm.LoadTipOverviewAsync(_vm.SelectedMatchday);
    }

    private void PreviousMatchday_Click(object sender, RoutedEventArgs e)
    {
        SelectAdjacentMatchday(-1);
    }

    private void NextMatchday_Click(object sender, RoutedEventArgs e)
    {
        SelectAdjacentMatchday(1);
    }

    private void SelectAdjacentMatchday(int delta)
    {
        if (_vm.Spieltage.Count == 0) return;

        // The list is ordered by descending matchday, so a delta moves through that order. With
        // matchdays 1–34 and 10 selected, -1 lands on index 23, which is matchday 11.
        var list = _vm.Spieltage.OrderByDescending(m => m.Matchday).ToList();
        var currentIndex = list.FindIndex(m => m.Matchday == _vm.SelectedMatchday);
        if (currentIndex < 0)
        {
            // If the current matchday is not in the list, the highest matchday is selected
            // instead.
            _vm.SelectedMatchdayItem = list.First();
            return;
        }

        // Clamping stops at both ends rather than wrapping, so Next on the last entry keeps it
        // selected.
        var newIndex = Math.Clamp(currentIndex + delta, 0, list.Count - 1);
        _vm.SelectedMatchdayItem = list[newIndex];
    }
}
