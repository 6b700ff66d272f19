/*
 * Shows every player's season extra tips in a grid, lets the user edit them, and moves them in and
 * out as XML or INI-style DAT files, by mail draft, or by web download. LoadAsync rebuilds the
 * shared _rows collection from the player, tip and team repositories, and the grid is bound to
 * that collection. Each change path saves through the extra-tip repository, then calls the
 * calculation service, then reloads, in that order. File import and web import share
 * ImportXmlAsync, and button work runs inside RunButtonActionAsync for cursor, button-state and
 * error handling.
 */
using LigaTipper.Application.Configuration;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.UI.Helper;
using LigaTipper.UI.ViewModels;
using Microsoft.Extensions.Options;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace LigaTipper.UI.Views
{
	public partial class ExtraTipsPage
	{
		private readonly IExtraTipRepository _extraTipRepository;
		private readonly IPlayerRepository _playerRepository;
		private readonly ITeamRepository _teamRepository;
		private readonly ICalculateService _calculateService;
		private readonly IDownloadService _downloadService;
		private readonly TipViewModel _tipViewModel;
		private readonly string _season;
		/// <summary>
		/// Bound once as the grid's ItemsSource in the constructor; LoadAsync clears and refills
		/// this same instance, so the binding never has to be replaced.
		/// </summary>
		private readonly ObservableCollection<ExtraTipRow> _rows = [];

		public ExtraTipsPage(
			IExtraTipRepository extraTipRepository,
			IPlayerRepository playerRepository,
			ITeamRepository teamRepository,
			ICalculateService calculateService,
			IDownloadService downloadService,
			TipViewModel tipViewModel,
			IOptions<AppConfig> appConfig)
		{
			InitializeComponent();
			_extraTipRepository = extraTipRepository;
			_playerRepository = playerRepository;
			_teamRepository = teamRepository;
			_calculateService = calculateService;
			_downloadService = downloadService;
			_tipViewModel = tipViewModel;
			// A blank configured season falls back to "2026/2027"; this value labels exports and
			// mails and is compared against the season in imported files.
			_season = string.IsNullOrWhiteSpace(appConfig.Value.Season) ? "2026/2027" : appConfig.Value.Season;
			TipsGrid.ItemsSource = _rows;
			Loaded += async (_, _) =>
			{
				// The web-load button is shown only when the view model reports the matching
				// importer; the check and the first load wait until the page is loaded.
				SeasonTipFileLoadButton.Visibility = await _tipViewModel.HasRalnolioWebImportTipperAsync()
					? Visibility.Visible
					: Visibility.Collapsed;
				await LoadAsync();
			};
		}

		private async Task LoadAsync()
		{
			try
			{
				var players = await _playerRepository.GetAllAsync();
				var tips = await _extraTipRepository.GetAllAsync();
				// Team names are grouped case-insensitively and the first display name in each
				// group wins, so duplicate internal names do not make ToDictionary throw.
				var displayNames = (await _teamRepository.GetTeamNamesAsync())
					.GroupBy(x => x.InternalName, StringComparer.CurrentCultureIgnoreCase)
					.ToDictionary(group => group.Key, group => group.First().DisplayName, StringComparer.CurrentCultureIgnoreCase);
				// Two tips with the same PlayerId make ToDictionary throw; the catch below then
				// shows the load-error message and the grid keeps whatever it held.
				var tipsByPlayer = tips.ToDictionary(x => x.PlayerId);
				_rows.Clear();
				foreach (var player in players.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
				{
					// Players without an Id cannot be linked to a tip or edited, so they get no
					// row.
					if (!player.Id.HasValue)
					{
						continue;
					}

					var id = player.Id.Value;
					tipsByPlayer.TryGetValue(id, out var tip);
					// A player with no stored tip still gets a row with empty fields, and From
					// gives it a new ExtraTip for that id so editing can create one.
					_rows.Add(ExtraTipRow.From(player.Name ?? "", id, tip, displayNames));
				}

				// Queued at Loaded priority so the height is computed after layout has measured
				// the newly added rows and the middle row's ActualHeight is current.
				await Dispatcher.InvokeAsync(UpdateGridHeight, DispatcherPriority.Loaded);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Die Saison-Tipps konnten nicht geladen werden.\n\n" + ex.Message, "Saison-Tipps", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void PageLayout_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateGridHeight();
		}

		/// <summary>
		/// Sizes the grid to its content but never taller than the middle layout row minus 16. For
		/// example, with 10 rows of height 25 it wants 30 + 250 + 4 = 284; if only 200 is available
		/// the grid gets 200 and scrolls. A zero or negative available height leaves the current
		/// height unchanged.
		/// </summary>
		private void UpdateGridHeight()
		{
			// Verfügbare Höhe = aktuelle Höhe des mittleren Grid-Bereichs
			double maxHeight = PageLayout.RowDefinitions[1].ActualHeight - 16;
			if (maxHeight <= 0) return;

			// Benötigte Höhe: Header + alle Zeilen + kleiner Puffer
			const double headerHeight = 30; // ca. ColumnHeaderHeight + HorizontalGridLines
			double fitContent = headerHeight + _rows.Count * TipsGrid.RowHeight + 4;

			// Grid nimmt genau die Zeilen die vorhanden sind – maximal bis zum verfügbaren Platz + Scrollbar
			TipsGrid.Height = Math.Min(fitContent, maxHeight);
		}

		private async void EditButton_Click(object sender, RoutedEventArgs e)
		{
			// Each row's edit button carries its ExtraTipRow in Tag; clicks from anything else are
			// ignored.
			if (sender is FrameworkElement { Tag: ExtraTipRow row })
			{
				await EditAsync(row);
			}
		}

		private async Task EditAsync(ExtraTipRow row)
		{
			try
			{
				var teams = await _teamRepository.GetTeamNamesAsync();
				// The dialog receives the stored entity, which holds internal team names, not the
				// display strings shown in the row.
				var dialog = new ExtraTipsDialog(row.Name, row.ToEntity(), teams)
				{
					Owner = Window.GetWindow(this)
				};
				// Cancelling, or a dialog that produced no tip, leaves the repository untouched.
				if (dialog.ShowDialog() != true || dialog.UpdatedTip is null)
				{
					return;
				}

				await _extraTipRepository.SaveAsync(dialog.UpdatedTip);
				// The calculation service runs after the save and before the reload, so the rows
				// are rebuilt from data as it stands after the calculation.
				await _calculateService.SpecialTippsAsync();
				await LoadAsync();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Die Saison-Tipps konnten nicht gespeichert werden.\n\n" + ex.Message, "Saison-Tipps", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private async void SendSeasonTippsButton_Click(object sender, RoutedEventArgs e)
		{
			// The file is written first; a cancelled dialog or a failed export gives null and no
			// mail draft is opened.
			var path = await SaveSeasonTipsFileAsync("Zusatztipps.xml", "Zusatztipps für den E-Mail-Versand speichern");
			if (path is null)
			{
				return;
			}

			try
			{
				var to = await _tipViewModel.GetTipSubmissionEmailAddressAsync();
				var subject = $"Zusatztipps für die Saison {_season} von {_tipViewModel.TipperName}";
				var body =
					$"Hallo,{Environment.NewLine}{Environment.NewLine}" +
					$"anbei die Zusatztipps für die Saison {_season}.{Environment.NewLine}{Environment.NewLine}" +
					$"Viele Grüße{Environment.NewLine}" +
					$"{_tipViewModel.TipperName}";

				// The exported file path is passed on as the draft's attachment.
				MailDraftHelper.OpenDraft(to, subject, body, path);
				ImportNotification.ShowMessage("E-Mail-Entwurf geöffnet. Bitte im Mailprogramm prüfen und senden.", TimeSpan.FromSeconds(6));
			}
			catch (Exception ex)
			{
				ImportNotification.ShowMessage("E-Mail-Entwurf konnte nicht vorbereitet werden: " + ex.Message, TimeSpan.FromSeconds(6));
			}
		}

		private async void ReadSeasonTippsButton_Click(object sender, RoutedEventArgs e)
		{
			// The "Eingang" folder next to the executable is created if missing so the dialog can
			// open there.
			var inputDir = Path.Combine(AppContext.BaseDirectory, "Eingang");
			Directory.CreateDirectory(inputDir);

			var dialog = new OpenFileDialog
			{
				InitialDirectory = inputDir,
				Title = "Zusatztipps einlesen",
				Filter = "LigaTipper-Dateien (*.xml;*.dat)|*.xml;*.dat|XML-Dateien (*.xml)|*.xml|DAT-Dateien (*.dat)|*.dat",
				CheckFileExists = true,
				RestoreDirectory = true,
			};

			if (dialog.ShowDialog(Window.GetWindow(this)) != true)
			{
				return;
			}

			await RunButtonActionAsync(sender, async () =>
			{
				bool hasImport;
				// Only the extension decides the parser: ".dat" in any casing goes to the INI
				// reader, everything else to the XML reader.
				if (string.Equals(Path.GetExtension(dialog.FileName), ".dat", StringComparison.OrdinalIgnoreCase))
				{
					hasImport = await ImportDatAsync(dialog.FileName);
				}
				else
				{
					hasImport = await ImportXmlAsync(dialog.FileName);
				}

				// When nothing was imported, the importer has already shown its own message, and
				// the calculation and reload are skipped.
				if (!hasImport)
				{
					return;
				}

				await _calculateService.SpecialTippsAsync();
				await LoadAsync();
				ImportNotification.ShowMessage("Zusatztipps erfolgreich eingelesen.");
			});
		}

		private async void CreateSeasonTippsButton_Click(object sender, RoutedEventArgs e)
		{
			await SaveSeasonTipsFileAsync("Zusatztipps.xml", "Zusatztipps speichern");
		}

		private async void LoadSeasonTippsButton_Click(object sender, RoutedEventArgs e)
		{
			await RunButtonActionAsync(sender, async () =>
			{
				// An empty or blank path from the download service means the download failed, and
				// nothing is imported.
				var path = await _downloadService.DownloadSeasonTipsXmlAsync();
				if (string.IsNullOrWhiteSpace(path))
				{
					ImportNotification.ShowMessage("Die Saison-Tipps konnten nicht von der Webseite geladen werden.", TimeSpan.FromSeconds(6));
					return;
				}

				if (!await ImportXmlAsync(path))
				{
					return;
				}

				await _calculateService.SpecialTippsAsync();
				await LoadAsync();
				ImportNotification.ShowMessage("Saison-Tipps erfolgreich aus dem Web importiert.");
			});
		}

		/// <summary>
		/// Returns the written path, or null when the dialog is cancelled or writing fails. The
		/// failure message is shown here, so callers only check for null.
		/// </summary>
		private async Task<string?> SaveSeasonTipsFileAsync(string fileName, string title)
		{
			var outputDir = Path.Combine(AppContext.BaseDirectory, "Ausgang");
			Directory.CreateDirectory(outputDir);

			var dialog = new SaveFileDialog
			{
				InitialDirectory = outputDir,
				Title = title,
				CheckPathExists = true,
				DefaultExt = ".xml",
				AddExtension = true,
				Filter = "LT 3.0 Format (*.xml)|*.xml|LT 2.0 Format (*.dat)|*.dat",
				FilterIndex = 1,
				RestoreDirectory = true,
				FileName = fileName,
			};

			if (dialog.ShowDialog(Window.GetWindow(this)) != true)
			{
				return null;
			}

			try
			{
				// The extension follows the chosen filter, not the typed name: filter 2 turns
				// "Zusatztipps.xml" into "Zusatztipps.dat", any other index gives ".xml".
				var path = Path.ChangeExtension(dialog.FileName, dialog.FilterIndex == 2 ? ".dat" : ".xml");
				var players = await _playerRepository.GetAllAsync();
				var tips = await _extraTipRepository.GetAllAsync();
				var tipsByPlayer = tips.ToDictionary(tip => tip.PlayerId);
				var rows = players
					.Where(player => player.Id.HasValue)
					.OrderBy(player => player.Name, StringComparer.CurrentCultureIgnoreCase)
					.Select(player => (Player: player, Tip: tipsByPlayer.GetValueOrDefault(player.Id!.Value) ?? new ExtraTip { PlayerId = player.Id!.Value }))
					.Where(row => HasExtraTip(row.Tip))
					.ToList();

				if (string.Equals(Path.GetExtension(path), ".dat", StringComparison.OrdinalIgnoreCase))
				{
					await ExportDatAsync(path, rows);
				}
				else
				{
					await ExportXmlAsync(path, rows);
				}

				ImportNotification.ShowMessage("Zusatztipps-Datei wurde erstellt.");
				return path;
			}
			catch (Exception ex)
			{
				ImportNotification.ShowMessage("Zusatztipps-Datei konnte nicht erstellt werden: " + ex.Message, TimeSpan.FromSeconds(6));
				return null;
			}
		}

		/// <summary>
		/// A tip counts as present if any text field is non-blank or CupPoints is nonzero; an
		/// all-empty tip with 0 points is left out of the export.
		/// </summary>
		private static bool HasExtraTip(ExtraTip tip)
		{
			return !string.IsNullOrWhiteSpace(tip.Champion)
				|| !string.IsNullOrWhiteSpace(tip.Place2)
				|| !string.IsNullOrWhiteSpace(tip.Place3)
				|| !string.IsNullOrWhiteSpace(tip.Place4)
				|| !string.IsNullOrWhiteSpace(tip.Place5)
				|| !string.IsNullOrWhiteSpace(tip.Relegated1)
				|| !string.IsNullOrWhiteSpace(tip.Relegated2)
				|| !string.IsNullOrWhiteSpace(tip.Relegated3)
				|| !string.IsNullOrWhiteSpace(tip.CupWinner)
				|| !string.IsNullOrWhiteSpace(tip.CupRound)
				|| tip.CupPoints != 0;
		}

		private async Task ExportXmlAsync(string path, IReadOnlyCollection<(Player Player, ExtraTip Tip)> rows)
		{
			// The root and every entry are both named "Zusatztipps"; ImportXmlAsync tells them
			// apart by requiring a MitspielerNr or Mitspielername child, which the root lacks.
			// Null tip fields become empty elements.
			var document = new XDocument(
				new XElement("Zusatztipps",
				rows.Select(row => new XElement("Zusatztipps",
					new XElement("Saison", _season),
					new XElement("Mitspielername", row.Player.Name),
					new XElement("MitspielerNr", row.Player.Id),
					new XElement("Meister", row.Tip.Champion),
					new XElement("Platz2", row.Tip.Place2),
					new XElement("Platz3", row.Tip.Place3),
					new XElement("Platz4", row.Tip.Place4),
					new XElement("Platz5", row.Tip.Place5),
					new XElement("Absteiger1", row.Tip.Relegated1),
					new XElement("Absteiger2", row.Tip.Relegated2),
					new XElement("Absteiger3", row.Tip.Relegated3),
					new XElement("Pokal", row.Tip.CupWinner),
					new XElement("Pokalpunkte", row.Tip.CupPoints),
					new XElement("Pokalrunde", row.Tip.CupRound)))));
			await using var stream = File.Create(path);
			await document.SaveAsync(stream, SaveOptions.None, CancellationToken.None);
		}

		private async Task ExportDatAsync(string path, IReadOnlyCollection<(Player Player, ExtraTip Tip)> rows)
		{
			// The DAT season drops every "20" substring, so "2026/2027" is written as "26/27", the
			// same form NormalizeSeason produces for comparison.
			var rawSeason = _season.Replace("20", string.Empty, StringComparison.Ordinal);
			var builder = new StringBuilder()
				.AppendLine("[Saison]")
				.AppendLine($"Saison={rawSeason}");
			foreach (var row in rows)
			{
				// Each player gets a section named by Id. Keys 1 to 5 hold champion and places 2
				// to 5, and keys 16 to 18 hold the three relegated teams. The cup round is not
				// written; ImportDatAsync derives it again from Pokalpunkte.
				builder.AppendLine($"[{row.Player.Id}]")
					.AppendLine($"1={row.Tip.Champion}")
					.AppendLine($"2={row.Tip.Place2}")
					.AppendLine($"3={row.Tip.Place3}")
					.AppendLine($"4={row.Tip.Place4}")
					.AppendLine($"5={row.Tip.Place5}")
					.AppendLine($"16={row.Tip.Relegated1}")
					.AppendLine($"17={row.Tip.Relegated2}")
					.AppendLine($"18={row.Tip.Relegated3}")
					.AppendLine($"Pokal={row.Tip.CupWinner}")
					.AppendLine($"Pokalpunkte={row.Tip.CupPoints}");
			}

			// Written as UTF-8 without a byte order mark.
			await File.WriteAllTextAsync(path, builder.ToString(), new UTF8Encoding(false));
		}

		private async Task<bool> ImportXmlAsync(string path)
		{
			// Loaded synchronously; a missing or malformed file throws, and the exception is
			// caught by the calling RunButtonActionAsync.
			var document = XDocument.Load(path);
			var rows = document.Descendants()
				.Where(element => string.Equals(element.Name.LocalName, "Zusatztipps", StringComparison.OrdinalIgnoreCase)
					&& (GetXmlValue(element, "MitspielerNr") is not null || GetXmlValue(element, "Mitspielername") is not null)).ToList();
			var teams = await _teamRepository.GetTeamNamesAsync();
			var players = await _playerRepository.GetAllAsync();
			var imported = 0;
			foreach (var element in rows)
			{
				// Each entry is checked on its own; an entry without a Saison element is accepted,
				// because SeasonMatches treats blank as matching.
				if (!SeasonMatches(GetXmlValue(element, "Saison")))
				{
					continue;
				}

				var cupPoints = ParseInt(GetXmlValue(element, "Pokalpunkte"));
				var id = int.TryParse(GetXmlValue(element, "MitspielerNr"), out var parsedId) ? parsedId : (int?)null;
				var name = GetXmlValue(element, "Mitspielername");
				// The player number is tried first and the name only as a fallback,
				// case-insensitively. Entries matching no player with an Id are skipped silently.
				var player = id.HasValue ? players.FirstOrDefault(item => item.Id == id.Value) : null;
				player ??= players.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
				if (player?.Id is not int playerId)
				{
					continue;
				}

				// Each save replaces the stored tip for that player as the repository handles it.
				// Team names are mapped to internal names, and the cup winner may be tagged either
				// Pokal or Pokalteam.
				await _extraTipRepository.SaveAsync(new ExtraTip
				{
					PlayerId = playerId,
					Champion = NormalizeTeam(GetXmlValue(element, "Meister"), teams),
					Place2 = NormalizeTeam(GetXmlValue(element, "Platz2"), teams),
					Place3 = NormalizeTeam(GetXmlValue(element, "Platz3"), teams),
					Place4 = NormalizeTeam(GetXmlValue(element, "Platz4"), teams),
					Place5 = NormalizeTeam(GetXmlValue(element, "Platz5"), teams),
					Relegated1 = NormalizeTeam(GetXmlValue(element, "Absteiger1"), teams),
					Relegated2 = NormalizeTeam(GetXmlValue(element, "Absteiger2"), teams),
					Relegated3 = NormalizeTeam(GetXmlValue(element, "Absteiger3"), teams),
					CupWinner = NormalizeTeam(GetXmlValue(element, "Pokal", "Pokalteam"), teams),
					CupPoints = cupPoints,
					CupRound = string.IsNullOrWhiteSpace(GetXmlValue(element, "Pokalrunde")) ? GetCupRound(cupPoints) : GetXmlValue(element, "Pokalrunde")!,
				});
				imported++;
			}

			if (imported == 0)
			{
				ImportNotification.ShowMessage("Keine Zusatztipps für die aktuelle Saison und bekannte Mitspieler gefunden.", TimeSpan.FromSeconds(6));
			}

			// True only when at least one entry was saved, which tells callers whether to
			// recalculate and reload.
			return imported > 0;
		}

		private async Task<bool> ImportDatAsync(string path)
		{
			var sections = ParseIni(await File.ReadAllLinesAsync(path));
			// The season is checked once for the whole file from the [Saison] section; a missing
			// section or key gives null and counts as a match.
			if (!SeasonMatches(sections.GetValueOrDefault("Saison")?.GetValueOrDefault("Saison")))
			{
				ImportNotification.ShowMessage("Die Datei gehört nicht zur aktuellen Saison.", TimeSpan.FromSeconds(6));
				return false;
			}

			var players = await _playerRepository.GetAllAsync();
			var imported = 0;
			foreach (var player in players.Where(player => player.Id.HasValue))
			{
				// Sections are matched by the player Id in invariant digits, for example "[7]";
				// sections for unknown ids are ignored.
				if (sections.TryGetValue(player.Id!.Value.ToString(), out var values))
				{
					var cupPoints = ParseInt(GetValue(values, "Pokalpunkte"));
					await _extraTipRepository.SaveAsync(new ExtraTip
					{
						PlayerId = player.Id.Value,
						Champion = GetValue(values, "1"),
						Place2 = GetValue(values, "2"),
						Place3 = GetValue(values, "3"),
						Place4 = GetValue(values, "4"),
						Place5 = GetValue(values, "5"),
						Relegated1 = GetValue(values, "16"),
						Relegated2 = GetValue(values, "17"),
						Relegated3 = GetValue(values, "18"),
						CupWinner = GetValue(values, "Pokal"),
						CupPoints = cupPoints,
						CupRound = GetCupRound(cupPoints),
					});
					imported++;
				}
			}

			if (imported == 0)
			{
				ImportNotification.ShowMessage("Keine Zusatztipps für bekannte Mitspieler gefunden.", TimeSpan.FromSeconds(6));
			}

			return imported > 0;
		}

		/// <summary>
		/// Reads INI-style lines into section, key and value maps, all case-insensitive. Blank
		/// lines and lines starting with ';' are skipped, and lines before the first section are
		/// dropped. For example, "1 = Team A" under "[7]" becomes sections["7"]["1"] = "Team A". A
		/// repeated key or section overwrites the earlier one.
		/// </summary>
		private static Dictionary<string, Dictionary<string, string>> ParseIni(IEnumerable<string> lines)
		{
			var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
			Dictionary<string, string>? current = null;
			foreach (var rawLine in lines)
			{
				var line = rawLine.Trim();
				if (line.Length == 0 || line.StartsWith(';'))
				{
					continue;
				}

				if (line.StartsWith('[') && line.EndsWith(']'))
				{
					current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					sections[line[1..^1]] = current;
					continue;
				}

				var index = line.IndexOf('=');
				// index > 0 rejects lines without '=' and lines whose key would be empty.
				if (current is not null && index > 0)
				{
					current[line[..index].Trim()] = line[(index + 1)..].Trim();
				}
			}

			return sections;
		}

		/// <summary>
		/// Returns the trimmed text of the first direct child whose local name matches any given
		/// name case-insensitively, or null if there is none; several names allow alternative tags.
		/// </summary>
		private static string? GetXmlValue(XElement element, params string[] names)
		{
			return element.Elements()
				.FirstOrDefault(child => names.Any(name => string.Equals(child.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)))?.Value.Trim();
		}

		private bool SeasonMatches(string? season)
		{
			// A blank season always matches. Otherwise both sides are normalized, so "2026/2027"
			// and "26 / 27" compare equal.
			return string.IsNullOrWhiteSpace(season) || string.Equals(NormalizeSeason(season), NormalizeSeason(_season), StringComparison.OrdinalIgnoreCase);
		}

		private static string NormalizeSeason(string season)
		{
			return season.Replace("20", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);
		}

		private static int ParseInt(string? value)
		{
			// Null, blank or non-numeric input gives 0.
			return int.TryParse(value, out var parsed) ? parsed : 0;
		}

		/// <summary>
		/// Only the even values 2 to 12 name a round; every other value, including 0, gives
		/// "keine".
		/// </summary>
		private static string GetCupRound(int points) => points switch
		{
			2 => "1. Runde",
			4 => "Achtelfinale",
			6 => "Viertelfinale",
			8 => "Halbfinale",
			10 => "Finale",
			12 => "Pokalsieger",
			_ => "keine",
		};

		private static string? GetValue(IReadOnlyDictionary<string, string> values, string key)
		{
			// An empty value is returned as null, so blank DAT entries leave the tip field null
			// instead of "".
			return values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
		}

		private static string? NormalizeTeam(string? value, IEnumerable<TeamNameOption> teams)
		{
			// Matches the value against internal or display names case-insensitively and returns
			// the internal name; an unknown name is kept unchanged and blank becomes null.
			return string.IsNullOrWhiteSpace(value)
				? null
				: teams.FirstOrDefault(team => string.Equals(team.InternalName, value, StringComparison.CurrentCultureIgnoreCase)
					|| string.Equals(team.DisplayName, value, StringComparison.CurrentCultureIgnoreCase))?.InternalName ?? value;
		}

		private async Task RunButtonActionAsync(object sender, Func<Task> action)
		{
			// The sender may be something other than a Button, in which case only the cursor is
			// changed.
			var button = sender as Button;
			var previousCursor = Mouse.OverrideCursor;
			try
			{
				Mouse.OverrideCursor = Cursors.Wait;
				if (button is not null)
				{
					// The button is disabled while the action runs, so a second click cannot start
					// an overlapping import.
					button.IsEnabled = false;
				}

				await action();
			}
			catch (Exception ex)
			{
				// Any exception from the action ends up here, so the async void handlers that call
				// this do not let it escape.
				ImportNotification.ShowMessage("Saison-Tipps konnten nicht verarbeitet werden: " + ex.Message, TimeSpan.FromSeconds(6));
			}
			finally
			{
				// The cursor that was active before is restored instead of being reset to null,
				// which keeps any outer override in place.
				Mouse.OverrideCursor = previousCursor;
				if (button is not null)
				{
					button.IsEnabled = true;
				}
			}
		}

		/// <summary>
		/// Read-only display form of one player's tip for the grid: team fields hold display names,
		/// while StoredTip keeps the original entity for editing.
		/// </summary>
		private sealed class ExtraTipRow
		{
			public int Id { get; init; }
			public string Name { get; init; } = "";
			public string Champion { get; init; } = "";
			public string Place2 { get; init; } = "";
			public string Place3 { get; init; } = "";
			public string Place4 { get; init; } = "";
			public string Place5 { get; init; } = "";
			public string Relegated1 { get; init; } = "";
			public string Relegated2 { get; init; } = "";
			public string Relegated3 { get; init; } = "";
			public string CupWinner { get; init; } = "";
			public string CupRound { get; init; } = "";
			public int CupPoints { get; init; }
			public int TotalPoints { get; init; }

			private ExtraTip StoredTip { get; init; } = new();

			/// <summary>
			/// Returns the stored entity itself, not a copy built from the display strings, so the
			/// dialog sees internal team names.
			/// </summary>
			public ExtraTip ToEntity() => StoredTip;

			public static ExtraTipRow From(string name, int id, ExtraTip? tip, IReadOnlyDictionary<string, string> displayNames)
			{
				return new ExtraTipRow
				{
					Name = name,
					Id = id,
					Champion = Display(tip?.Champion, displayNames),
					Place2 = Display(tip?.Place2, displayNames),
					Place3 = Display(tip?.Place3, displayNames),
					Place4 = Display(tip?.Place4, displayNames),
					Place5 = Display(tip?.Place5, displayNames),
					Relegated1 = Display(tip?.Relegated1, displayNames),
					Relegated2 = Display(tip?.Relegated2, displayNames),
					Relegated3 = Display(tip?.Relegated3, displayNames),
					CupWinner = Display(tip?.CupWinner, displayNames),
					CupPoints = tip?.CupPoints ?? 0,
					CupRound = tip?.CupRound ?? "",
					TotalPoints = tip?.TotalPoints ?? 0,
					StoredTip = tip ?? new ExtraTip { PlayerId = id },
				};
			}

			private static string Display(string? internalName, IReadOnlyDictionary<string, string> displayNames)
			{
				// Maps an internal team name to its display name; names not in the map are shown
				// as stored and null shows as an empty string.
				return internalName is null || !displayNames.TryGetValue(internalName, out var displayName)
					? internalName ?? ""
					: displayName;
			}
		}
	}
}
