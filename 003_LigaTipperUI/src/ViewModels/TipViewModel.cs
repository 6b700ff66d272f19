/*
 * Loads a matchday's matches, players and tips into bindable collections, imports tips and
 * results, and exports matchdays. Players are sorted by name, each match row gets one cell per
 * player in that order, and the players are then split into sections of PlayersPerRow columns,
 * each with its own point totals. SelectedMatchday and SelectedMatchdayItem keep each other in
 * sync; every change is saved to App.UserSettings and starts a reload. After every import, player
 * points are recalculated, followed by the big jackpot, the small jackpot, the special tips and
 * the prize money, in that order. The two loaders make their collection changes on the WPF
 * dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LigaTipper.Application.Configuration;
using LigaTipper.Application.Services;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Services;
using LigaTipper.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Windows;

namespace LigaTipper.UI.ViewModels
{
    public partial class TipViewModel : ObservableObject
    {
        private readonly IMatchRepository _matchRepository;
        private readonly ITipRepository _tipRepository;
        private readonly IPlayerRepository _playerRepository;
        private readonly IPlayerPointsService _playerPointsService;
        private readonly IDownloadService _downloadService;
        private readonly ICalculateService _calculateService;
        private readonly ILogger<TipViewModel> _logger;
        /// <summary>
        /// Used directly, bypassing the repositories, to read the Starts table and to check which
        /// tips are already stored.
        /// </summary>
        private readonly AppDbContext _dbContext;
        /// <summary>
        /// Fallback tip submission address, used when the first Starts row has no usable EMail.
        /// </summary>
        private readonly string _configuredMailAddress;
        /// <summary>
        /// Used by TipperName when the user settings hold no selected tipper name.
        /// </summary>
        private readonly string _configuredTipperName;
        /// <summary>
        /// Written into every exported XML element and shortened for the .dat header.
        /// </summary>
        private readonly string _season;

        /// <summary>
        /// The generated setter calls OnSelectedMatchdayChanged, which syncs SelectedMatchdayItem,
        /// saves the value and loads the overview.
        /// </summary>
        [ObservableProperty]
        private int _selectedMatchday;

        /// <summary>
        /// Kept in step with SelectedMatchday through OnSelectedMatchdayItemChanged; a null item
        /// maps to matchday 0.
        /// </summary>
        [ObservableProperty]
        private MatchdayItem? _selectedMatchdayItem;

        /// <summary>
        /// Filled sorted by name; this order decides the column position of each player in
        /// MatchRows and TipperSections.
        /// </summary>
        public ObservableCollection<Player> Players { get; } = [];
        /// <summary>
        /// One row per match, ordered by MatchId; each row's TipperTips holds one cell per entry of
        /// Players, in the same order.
        /// </summary>
        public ObservableCollection<TipMatchRow> MatchRows { get; } = [];
        /// <summary>
        /// Derived from Players and MatchRows by RebuildTipperSections and rebuilt whenever
        /// PlayersPerRow changes.
        /// </summary>
        public ObservableCollection<TipperSection> TipperSections { get; } = [];

        /// <summary>
        /// Number of players per section; any change rebuilds TipperSections through
        /// OnPlayersPerRowChanged.
        /// </summary>
        [ObservableProperty]
        private int _playersPerRow = 3;

        public TipViewModel(
            IMatchRepository matchRepository,
            ITipRepository tipRepository,
            IPlayerRepository playerRepository,
            IPlayerPointsService playerPointsService,
            IDownloadService downloadService,
            ICalculateService calculateService,
            ILogger<TipViewModel> logger,
            IOptions<AppConfig> appConfig,
            AppDbContext dbContext)
        {
            _matchRepository = matchRepository;
            _tipRepository = tipRepository;
            _playerRepository = playerRepository;
            _playerPointsService = playerPointsService;
            _downloadService = downloadService;
            _calculateService = calculateService;
            _logger = logger;
            _dbContext = dbContext;
            // Taken as it is, with no fallback and no trimming.
            _configuredMailAddress = appConfig.Value.MailAdress;
            // A blank configured tipper falls back to the literal default; otherwise surrounding
            // whitespace is removed.
            _configuredTipperName = string.IsNullOrWhiteSpace(appConfig.Value.Tipper)
                ? "Tippgeber"
                : appConfig.Value.Tipper.Trim();
            // Unlike the tipper name, the configured season is not trimmed.
            _season = string.IsNullOrWhiteSpace(appConfig.Value.Season)
                ? "2026/2027"
                : appConfig.Value.Season;
            var configuredPlayersPerRow = appConfig.Value.PlayersPerRow;
            // Precedence is user setting, then configuration, then 3; for example, a user setting
            // of 0 with a configured 4 gives 4. Players is still empty here, so the triggered
            // rebuild only clears the sections.
            PlayersPerRow = App.UserSettings.TippersPerRow > 0
                ? App.UserSettings.TippersPerRow
                : (configuredPlayersPerRow > 0 ? configuredPlayersPerRow : 3);
            // Spieltage must exist before any SelectedMatchday change handler runs, because
            // OnSelectedMatchdayChanged searches it.
            Spieltage = [];
            SelectedMatchday = 0;
        }

        public ObservableCollection<MatchdayItem> Spieltage { get; }

        /// <summary>
        /// Übernimmt eine geänderte Tipper-Anzahl pro Zeile aus den aktuellen Einstellungen
        /// und baut die Tippgeber-Sektionen entsprechend neu auf.
        /// </summary>
        public void RefreshPlayersPerRowFromSettings()
        {
            var configuredValue = App.UserSettings.TippersPerRow;
            // Only a positive value that differs from the current one is taken; zero or negative
            // settings keep the current value. Assigning it triggers RebuildTipperSections.
            if (configuredValue > 0 && PlayersPerRow != configuredValue)
            {
                PlayersPerRow = configuredValue;
            }
        }

        public async Task LoadTipOverviewAsync(int matchday, CancellationToken ct = default)
        {
            // Non-positive matchdays, including 0 from a cleared selection, are ignored without
            // touching the view.
            if (matchday <= 0) return;

            try
            {
                var players = await _playerRepository.GetAllAsync();
                var matches = await _matchRepository.GetMatchdayByIdAsync(matchday);

                // Requests the tips of every player with an Id concurrently and merges them into
                // one lookup keyed by (PlayerId, MatchId). A duplicate key makes ToDictionary
                // throw, which the catch below logs, and the view keeps its previous content.
                var allTips = (await Task.WhenAll(
                    players.Where(player => player.Id.HasValue)
                        .Select(async player => new { PlayerId = player.Id!.Value, Tips = await _tipRepository.GetTipsForPlayerAsync(player.Id!.Value, matchday, ct) })
                )).SelectMany(result => result.Tips).ToDictionary(tip => (tip.PlayerId, tip.MatchId));

                // Sorting here fixes the column order shared by Players, every row's TipperTips
                // and the section slicing.
                var orderedPlayers = players.OrderBy(player => player.Name).ToList();
                var matchRows = new List<TipMatchRow>();

                foreach (var match in matches.OrderBy(match => match.MatchId))
                {
                    // Each row gets a cell for every player, even without a tip, so that positions
                    // line up across rows.
                    var matchdayRow = new TipMatchRow(match);
                    foreach (var player in orderedPlayers)
                    {
                        // A player without an Id is looked up as 0; when no tip is found, tip
                        // stays null and the cell is empty.
                        var playerId = player.Id.GetValueOrDefault();
                        allTips.TryGetValue((playerId, match.MatchId.GetValueOrDefault()), out var tip);
                        matchdayRow.TipperTips.Add(new TipperTipCell(player, tip));
                    }

                    matchRows.Add(matchdayRow);
                }

                // The collections are bound to the view, so they are replaced on the UI thread;
                // the rebuild comes last because it reads both filled collections.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Players.Clear();
                    foreach (var player in orderedPlayers)
                    {
                        Players.Add(player);
                    }

                    MatchRows.Clear();
                    foreach (var matchRow in matchRows)
                    {
                        MatchRows.Add(matchRow);
                    }

                    RebuildTipperSections();
                });
            }
            catch (Exception ex)
            {
                // Errors are only logged, because OnSelectedMatchdayChanged starts this method
                // without awaiting it.
                _logger.LogError(ex, "Fehler beim Laden der Tippübersicht für Spieltag {Matchday}", matchday);
            }
        }

        private void RebuildTipperSections()
        {
            // Cleared first, so that old sections disappear even when the method returns early
            // below.
            TipperSections.Clear();

            if (Players.Count == 0 || PlayersPerRow <= 0)
                return;

            // With 7 players and 3 per row, the offsets are 0, 3 and 6, giving sections of 3, 3
            // and 1 players.
            for (int playerOffset = 0; playerOffset < Players.Count; playerOffset += PlayersPerRow)
            {
                var section = new TipperSection(Players.Skip(playerOffset).Take(PlayersPerRow).ToList());

                foreach (var matchRow in MatchRows)
                {
                    // Slices each row's cells with the same offset and count as the section's
                    // players; this works only because TipperTips follows the Players order.
                    section.Rows.Add(new TipMatchRowSection(
                        matchRow,
                        matchRow.TipperTips.Skip(playerOffset).Take(section.Players.Count)));
                }

                foreach (var player in section.Players)
                {
                    // A player's total covers every match row of the loaded matchday, with missing
                    // points counted as 0; cells are matched to the player by Id.
                    var total = MatchRows
                        .SelectMany(matchRow => matchRow.TipperTips)
                        .Where(tip => tip.Player.Id == player.Id)
                        .Sum(tip => tip.Points ?? 0);

                    section.TipperTotals.Add(new TipperPointTotal(player, total));
                }

                TipperSections.Add(section);
            }
        }

        public string TipperName
        {
            get
            {
                // A name chosen in the user settings takes precedence over the configured one and
                // is returned trimmed.
                if (!string.IsNullOrWhiteSpace(App.UserSettings.SelectedTipperName))
                {
                    return App.UserSettings.SelectedTipperName.Trim();
                }

                return _configuredTipperName;
            }
        }

        public async Task<bool> HasRalnolioWebImportTipperAsync()
        {
            var players = await _playerRepository.GetAllAsync();
            // True only when one player has both exactly this EMail and exactly this Name,
            // compared case-sensitively.
            return players.Any(player =>
                string.Equals(player.EMail, "Ralnolio@webimport.example", StringComparison.Ordinal) &&
                string.Equals(player.Name, "Ralnolio", StringComparison.Ordinal));
        }

        public async Task<string?> GetTipSubmissionEmailAddressAsync(CancellationToken ct = default)
        {
            // Reads the EMail of the first row the Starts query returns, without tracking; an
            // empty table gives null.
            var starterMailAddress = await _dbContext.Starts
                .AsNoTracking()
                .Select(start => start.EMail)
                .FirstOrDefaultAsync(ct);

            // A null, empty or whitespace address from Starts falls back to the configured
            // address.
            return string.IsNullOrWhiteSpace(starterMailAddress)
                ? _configuredMailAddress
                : starterMailAddress;
        }

        public async Task ExportMatchdayAsync(int matchday, string filePath, CancellationToken ct = default)
        {
            // Invalid arguments throw here, before any data is read.
            if (matchday <= 0)
                throw new ArgumentOutOfRangeException(nameof(matchday));

            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Ein Dateiname ist erforderlich.", nameof(filePath));

            var matches = await _matchRepository.GetMatchdayByIdAsync(matchday);
            var players = await _playerRepository.GetAllAsync();

            // Only tips with at least one goal value are kept, and players left with no such tip
            // are dropped, so they appear in neither export format.
            var tipsByPlayer = (await Task.WhenAll(
                players.Where(player => player.Id.HasValue)
                    .Select(async player => new
                    {
                        Player = player,
                        Tips = await _tipRepository.GetTipsForPlayerAsync(player.Id!.Value, matchday, ct)
                    })))
                .Select(result => new PlayerTipsExport(
                    result.Player,
                    result.Tips.Where(tip => tip.HomeGoals.HasValue || tip.AwayGoals.HasValue).ToList()))
                .Where(result => result.Tips.Count > 0)
                .ToList();

            // The extension check ignores case, so ".DAT" also picks the text format; any other
            // extension produces XML.
            if (string.Equals(Path.GetExtension(filePath), ".dat", StringComparison.OrdinalIgnoreCase))
            {
                await ExportMatchdayDatAsync(matchday, filePath, matches, tipsByPlayer, ct);
                return;
            }

            // The root holds one Spiel element per match, ordered by MatchId, followed by one
            // Tipps element per kept tip. Null values such as missing goals become empty elements.
            var document = new XDocument(
                new XElement("Spieltag",
                    matches.OrderBy(match => match.MatchId)
                        .Select(match => new XElement("Spiel",
                            new XElement("Saison", _season),
                            new XElement("SpieltagNr", match.MatchdayId),
                            new XElement("SpielNr", match.MatchId),
                            new XElement("Heimmannschaft", match.HomeTeam),
                            new XElement("Auswärtsmannschaft", match.AwayTeam),
                            new XElement("Heimtore", match.HomeGoals),
                            new XElement("Auswärtstore", match.AwayGoals),
                            new XElement("HPunkte", match.HomePoints),
                            new XElement("APunkte", match.AwayPoints))),
                    tipsByPlayer.SelectMany(result => result.Tips
                        .Select(tip => new XElement("Tipps",
                            new XElement("Saison", _season),
                            new XElement("SpieltagNr", matchday),
                            new XElement("SpielNr", tip.MatchId),
                            new XElement("Mitspielername", result.Player.Name),
                            new XElement("MitspielerNr", result.Player.Id),
                            new XElement("Heimtore", tip.HomeGoals),
                            new XElement("Auswärtstore", tip.AwayGoals),
                            new XElement("Punkte", tip.Points))))));

            // File.Create replaces any existing file at this path.
            await using var stream = File.Create(filePath);
            await document.SaveAsync(stream, SaveOptions.None, ct);
        }

        private async Task ExportMatchdayDatAsync(
            int matchday,
            string filePath,
            IReadOnlyCollection<Match> matches,
            IEnumerable<PlayerTipsExport> tipsByPlayer,
            CancellationToken ct)
        {
            var builder = new StringBuilder();
            // Removes every occurrence of "20" from the season text, which shortens each year that
            // begins with 20 to its last two digits.
            var season = _season.Replace("20", string.Empty, StringComparison.Ordinal);
            builder.AppendLine("[Saison]");
            builder.AppendLine($"Saison={season}");
            builder.AppendLine("[Spieltag]");
            builder.AppendLine($"Spieltag={matchday}");

            // One section per player, ordered by name; each section header is the player's name,
            // and the tips follow in repository order.
            foreach (var item in tipsByPlayer.OrderBy(item => item.Player.Name))
            {
                builder.AppendLine($"[{item.Player.Name}]");
                foreach (var tip in item.Tips)
                {
                    // The key is the last digit of the match id; for example, 34 gives 4, which
                    // ImportFromDatAsync turns back into matchday × 10 + 4. A missing goal is
                    // written as an empty side, for example "4=2-".
                    var matchNumber = tip.MatchId % 10;
                    builder.AppendLine($"{matchNumber}={tip.HomeGoals?.ToString() ?? string.Empty}-{tip.AwayGoals?.ToString() ?? string.Empty}");
                }
            }

            // The Ergebnisse section is the only part ImportFromDatAsync reads back, apart from
            // the Spieltag line.
            if (matches.Count > 0)
            {
                builder.AppendLine("[Ergebnisse]");
                foreach (var match in matches.OrderBy(match => match.MatchId))
                {
                    // A match without an id is written with key 0.
                    var matchNumber = (match.MatchId ?? 0) % 10;
                    builder.AppendLine($"{matchNumber}={match.HomeGoals?.ToString() ?? string.Empty}-{match.AwayGoals?.ToString() ?? string.Empty}");
                }
            }

            // Writes UTF-8 without a byte order mark and overwrites any existing file.
            await File.WriteAllTextAsync(filePath, builder.ToString(), new UTF8Encoding(false), ct);
        }

        public async Task LoadAvailableMatchdaysAsync(CancellationToken ct = default)
        {
            try
            {
                // The repository call leaves the UI context; all collection and property changes
                // below go through the dispatcher.
                var matchdays = await _matchRepository.GetAvailableMatchdaysAsync().ConfigureAwait(false);
                // Read before the dispatcher block, because clearing the selection there sets
                // SelectedMatchday to 0 and saves 0 to the settings.
                var preferredMatchday = SelectedMatchday > 0 ? SelectedMatchday : App.UserSettings.SelectedMatchday;
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Spieltage.Clear();
                    // Through the change handlers this sets SelectedMatchday to 0, so no stale
                    // item stays selected while the list is refilled.
                    SelectedMatchdayItem = null;

                    // Newest matchday first, so FirstOrDefault below yields the highest matchday.
                    foreach (var item in matchdays.OrderByDescending(m => m.Matchday))
                    {
                        Spieltage.Add(new MatchdayItem { Matchday = item.Matchday, DateText = item.DateText });
                    }

                    var selectedItem = preferredMatchday > 0
                        ? Spieltage.FirstOrDefault(m => m.Matchday == preferredMatchday)
                        : null;

                    // Falls back to the newest matchday when the preferred one is missing or none
                    // was set.
                    selectedItem ??= Spieltage.FirstOrDefault();

                    if (selectedItem != null)
                    {
                        // Setting the item first syncs SelectedMatchday and starts the overview
                        // load through the handlers; the next assignment then finds the value
                        // unchanged and does nothing.
                        SelectedMatchdayItem = selectedItem;
                        SelectedMatchday = selectedItem.Matchday;
                    }
                    else
                    {
                        SelectedMatchdayItem = null;
                        SelectedMatchday = 0;
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Spieltage");
            }
        }

        /// <summary>
        /// Generated hook of the PlayersPerRow property; runs only when the value actually changes.
        /// </summary>
        partial void OnPlayersPerRowChanged(int value)
        {
            RebuildTipperSections();
        }

        partial void OnSelectedMatchdayChanged(int value)
        {
            // Finds the matching list entry, or null if the matchday is not listed; the reference
            // check prevents the two change handlers from calling each other without end.
            var matchdayItem = Spieltage.FirstOrDefault(matchday => matchday.Matchday == value);
            if (!ReferenceEquals(SelectedMatchdayItem, matchdayItem))
            {
                SelectedMatchdayItem = matchdayItem;
            }

            // Every change is saved at once, including 0 after the selection is cleared.
            App.UserSettings.SelectedMatchday = value;
            App.UserSettings.Save();

            if (value > 0)
            {
                // Started without awaiting; LoadTipOverviewAsync catches and logs its own errors.
                _ = LoadTipOverviewAsync(value);
            }
        }

        partial void OnSelectedMatchdayItemChanged(MatchdayItem? value)
        {
            // A null item maps to 0, which clears the numeric selection; the inequality check
            // stops the handlers from re-entering each other.
            var newMatchday = value?.Matchday ?? 0;
            if (SelectedMatchday != newMatchday)
            {
                SelectedMatchday = newMatchday;
            }
        }

        /// <summary>
        /// Lädt den Spieltag neu (Tipps, Tabelle, Jackpot, Geldpreis, Sondertipps) nach einem erfolgreichen
        /// Einlesen und passt die Ansicht auf diesen Spieltag an.
        /// </summary>
        public async Task RefreshAfterImportAsync(int matchday, CancellationToken ct = default)
        {
            if (matchday <= 0)
            {
                return;
            }

            // Gerade eingelesenen Spieltag als den "letzten" merken, damit beim nächsten Start
            // wieder dieser Spieltag angezeigt wird und nicht der nächste noch nicht begonnene.
            App.UserSettings.SelectedMatchday = matchday;
            // Saved before SelectedMatchday is set, so the value is stored even if a later step
            // throws.
            App.UserSettings.Save();

            // The change handler already starts an overview load without awaiting it; the awaited
            // load below runs alongside it.
            SelectedMatchday = matchday;

            // Tipps + Punkte aktualisieren (neu laden von DB)
            await LoadTipOverviewAsync(matchday, ct).ConfigureAwait(false);
            // Points are recalculated after the first overview load, so that load can still show
            // the old points; the reload at the end picks up the new ones.
            await _playerPointsService.CalculatePointsForAllPlayersAsync(matchday, ct).ConfigureAwait(false);

            // Jackpot, Sondertipps, Geldpreis neu berechnen
            await _calculateService.BigJackpotAsync(ct).ConfigureAwait(false);
            // Follows the same recalculation order as ImportFromFileAsync and ImportFromDatAsync.
            await _calculateService.SmallJackpotAsync(ct).ConfigureAwait(false);
            await _calculateService.SpecialTippsAsync(ct).ConfigureAwait(false);
            await _calculateService.PrizeMoneyAsync(ct).ConfigureAwait(false);

            // Spieltagsliste aktualisieren und den importierten Spieltag auswählen
            await LoadAvailableMatchdaysAsync(ct).ConfigureAwait(false);
            // The last reload happens only if the imported matchday is present in the refreshed
            // list.
            var selectedItem = Spieltage.FirstOrDefault(m => m.Matchday == matchday);
            if (selectedItem != null)
            {
                SelectedMatchdayItem = selectedItem;
                SelectedMatchday = selectedItem.Matchday;
                App.UserSettings.SelectedMatchday = selectedItem.Matchday;
                App.UserSettings.Save();
                // Nochmals laden, um sicherzustellen dass die Tipp-Übersicht den richtigen Spieltag zeigt
                await LoadTipOverviewAsync(matchday, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Prüft für die ausgewählte Datei, welche Tipper bereits Tipps für diesen Spieltag haben.
        /// Liefert (PlayerId, Name) für jeden Konflikt. Leere Liste wenn keine Konflikte.
        /// </summary>
        public async Task<IReadOnlyList<(int PlayerId, string Name)>> GetExistingTippersAsync(
            string filePath, CancellationToken ct = default)
        {
            // Parse errors are not caught here and reach the caller.
            var spieltag = XmlDeserializer.DeserializeFromFile(filePath);
            // A file tip counts only when match, player and both goals are integers and neither
            // goal is negative; everything else is ignored for the conflict check.
            var tips = spieltag.Tipps
                .Select(tip => new
                {
                    MatchId = ParseNullableInt(tip.SpielNr),
                    PlayerId = ParseNullableInt(tip.MitspielerNr),
                    HomeGoals = ParseNullableInt(tip.Heimtore),
                    AwayGoals = ParseNullableInt(tip.Auswaertstore),
                    Name = tip.Mitspielername?.Trim()
                })
                .Where(tip => tip.MatchId.HasValue && tip.PlayerId.HasValue
                              && tip.HomeGoals.HasValue && tip.AwayGoals.HasValue
                              && tip.HomeGoals.Value >= 0 && tip.AwayGoals.Value >= 0)
                .ToList();
            // Returns an empty list without any database query when the file has no usable tips.
            if (tips.Count == 0) return [];

            // Tipps aus der XML-Datei je Spieler gruppieren
            var tippers = tips.GroupBy(tip => tip.PlayerId!.Value).ToArray();

            var conflicts = new List<(int, string)>();
            foreach (var tipper in tippers)
            {
                var matchIds = tipper.Select(tip => tip.MatchId!.Value).ToArray();
                // Runs one query per player: a conflict is any stored tip of that player on one of
                // the file's matches with both goals set, so stored partial tips do not count.
                var hasExistingTips = await _dbContext.Tips.AsNoTracking()
                    .AnyAsync(t => t.MitspielerNr == tipper.Key && t.SpielNr.HasValue && matchIds.Contains(t.SpielNr.Value)
                                   && t.Heimtore.HasValue && t.Auswärtstore.HasValue, ct);
                if (hasExistingTips)
                {
                    // Uses the first non-blank name the file gives for that player, or an empty
                    // string if none.
                    var name = tipper.Select(tip => tip.Name)
                        .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty;
                    conflicts.Add((tipper.Key, name));
                }
            }
            return conflicts;
        }

        /// <summary>
        /// Null, empty or non-numeric text yields null instead of throwing.
        /// </summary>
        private static int? ParseNullableInt(string? value) =>
            int.TryParse(value, out var result) ? result : null;

        /// <summary>
        /// Importiert eine XML-Datei (Tipps + Ergebnisse) in die Datenbank.
        /// Startet danach die Punktberechnung für alle betroffenen Spieltage.
        /// </summary>
        /// <param name="filePath">Pfad zur XML-Datei.</param>
        /// <param name="overwritePlayerIds">
        /// Wenn angegeben, werden bestehende Tipps nur für diese Spieler ersetzt.
        /// Tipps aller anderen Spieler bleiben unverändert.
        /// </param>
        public async Task<bool> ImportFromFileAsync(string filePath,
            IReadOnlySet<int>? overwritePlayerIds = null,
            CancellationToken ct = default)
        {
            // Even a whitespace-only path throws ArgumentNullException. Both checks sit outside
            // the try, so they reach the caller instead of returning false.
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException(nameof(filePath));
            if (!File.Exists(filePath)) throw new FileNotFoundException("Datei nicht gefunden", filePath);

            try
            {
                // Results from the file are written to the matches before any tip is processed.
                var spieltag = XmlDeserializer.DeserializeFromFile(filePath);
                var matches  = XmlDeserializer.MapToDomainMatches(spieltag);
                var tips     = XmlDeserializer.MapToDomainTips(spieltag);

                // Ergebnisse übernehmen
                foreach (var match in matches)
                    await _matchRepository.UpdateAsync(match);

                // Each tip needs its own existence query before it is written.
                foreach (var tip in tips)
                {
                    // Prüfe, ob wir überschreiben dürfen
                    var hasValue = await _dbContext.Tips.AsNoTracking()
                        .AnyAsync(t => t.SpielNr == tip.MatchId && t.MitspielerNr == tip.PlayerId
                                       && t.Heimtore.HasValue && t.Auswärtstore.HasValue, ct);

                    // Writes the tip when no complete tip is stored yet, when no overwrite set is
                    // given, or when the player is in the set. With the set {5}, a stored complete
                    // tip of player 5 is replaced, while one of player 7 is kept.
                    if (!hasValue || overwritePlayerIds == null || overwritePlayerIds.Contains(tip.PlayerId))
                        await _tipRepository.AddOrUpdateTipAsync(tip, ct);
                }

                // Punkte neu berechnen für alle betroffenen Spieltage
                var matchdayIds = matches
                    .Select(m => m.MatchdayId)
                    .Where(id => id.HasValue)
                    .Select(id => id!.Value)
                    .Distinct()
                    .OrderBy(id => id);

                // Recalculates points only for the matchdays of the file's matches, each once and
                // in ascending order.
                foreach (var id in matchdayIds)
                    await _playerPointsService.CalculatePointsForAllPlayersAsync(id, ct);

                // Jackpot, Sondertipps, Geldpreis neu berechnen
                await _calculateService.BigJackpotAsync(ct);
                await _calculateService.SmallJackpotAsync(ct);
                await _calculateService.SpecialTippsAsync(ct);
                await _calculateService.PrizeMoneyAsync(ct);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure after the file checks is logged and reported as false.
                _logger.LogError(ex, "Fehler beim ImportFromFileAsync");
                return false;
            }
        }

        public async Task<bool> WebImportAsync(int matchday, CancellationToken ct = default)
        {
            // Thrown before the try, so this error reaches the caller instead of returning false.
            if (matchday <= 0) throw new ArgumentOutOfRangeException(nameof(matchday));

            try
            {
                // An empty path from the download service is treated as a failed download.
                var downloadedPath = await _downloadService.DownloadMatchdayXmlAsync(matchday, ct);
                if (string.IsNullOrEmpty(downloadedPath))
                {
                    return false;
                }

                // No overwrite set is passed, so existing complete tips of every player are
                // replaced.
                return await ImportFromFileAsync(downloadedPath, ct: ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim WebImportAsync");
                return false;
            }
        }

        public async Task<bool> ResultImportAsync(int matchday, CancellationToken ct = default)
        {
            if (matchday <= 0) throw new ArgumentOutOfRangeException(nameof(matchday));

            try
            {
                // The downloaded results file is parsed in the .dat format by ImportFromDatAsync.
                var downloadedPath = await _downloadService.DownloadResultsAsync(matchday, ct);
                if (string.IsNullOrEmpty(downloadedPath))
                {
                    return false;
                }

                return await ImportFromDatAsync(downloadedPath, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler bei ResultImportAsync");
                return false;
            }
        }

        public async Task<bool> ImportFromDatAsync(string filePath, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentNullException(nameof(filePath));
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Datei nicht gefunden", filePath);

            try
            {
                // Reads the whole file and then parses it line by line, with a cancellation check
                // on each line.
                var lines = await File.ReadAllLinesAsync(filePath, ct).ConfigureAwait(false);

                var entries = new List<(int MatchNum, int HomeGoals, int AwayGoals)>();
                // Tracks whether the parser is inside the [Ergebnisse] section; only result lines
                // there are collected.
                var inErgebnisse = false;
                var matchdayIdFromFile = 0;

                foreach (var rawLine in lines)
                {
                    ct.ThrowIfCancellationRequested();
                    var line = rawLine?.Trim();
                    if (string.IsNullOrEmpty(line)) continue;

                    // Any section header switches the state, so results are read only until the
                    // next header.
                    if (line.StartsWith("[", StringComparison.OrdinalIgnoreCase))
                    {
                        inErgebnisse = string.Equals(line, "[Ergebnisse]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }

                    // The Spieltag line is recognized in any section; if it appears more than
                    // once, the last valid value wins.
                    if (line.StartsWith("Spieltag=", StringComparison.OrdinalIgnoreCase))
                    {
                        var raw = line.Split('=', 2);
                        if (raw.Length == 2 && int.TryParse(raw[1].Trim(), out var parsed))
                            matchdayIdFromFile = parsed;
                        continue;
                    }

                    if (!inErgebnisse) continue;

                    // Ergebnis-Zeile: "Spielnummer=TorH-TorA", z.B. "1=2-1"
                    var parts = line.Split('=', 2);
                    // Malformed lines are skipped silently. "3=2-1" yields match 3 with 2:1, while
                    // "4=2-" fails the away goal parse and is skipped.
                    if (parts.Length != 2) continue;
                    if (!int.TryParse(parts[0].Trim(), out var matchNum)) continue;
                    var goals = parts[1].Trim().Split('-', 2);
                    if (goals.Length != 2) continue;
                    if (!int.TryParse(goals[0].Trim(), out var heim)) continue;
                    if (!int.TryParse(goals[1].Trim(), out var aus)) continue;

                    entries.Add((matchNum, heim, aus));
                }

                // Without a positive matchday, no match id can be formed, so nothing is written.
                if (matchdayIdFromFile <= 0)
                {
                    _logger.LogWarning("Kein gültiger Spieltag in Datei {File}", filePath);
                    return false;
                }

                if (!entries.Any())
                {
                    _logger.LogWarning("Keine Ergebnisse in Datei {File}", filePath);
                    return false;
                }

                foreach (var (matchNum, heim, aus) in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    // Rebuilds the match id from the matchday and the match number; matchday 12,
                    // number 3 gives 123.
                    var spielNr = matchdayIdFromFile * 10 + matchNum;
                    // Match points come from the domain's MatchPoints rule, based on the goals
                    // only.
                    var (heimPunkte, auswPunkte) = MatchPoints.Calculate(heim, aus);

                    // Matches missing from the database are logged and skipped, and the remaining
                    // entries are still written.
                    var match = await _matchRepository.GetMatchByIdAsync(spielNr).ConfigureAwait(false);
                    if (match == null)
                    {
                        _logger.LogWarning("Match {SpielNr} nicht in DB gefunden — übersprungen.", spielNr);
                        continue;
                    }

                    match.HomeGoals  = heim;
                    match.AwayGoals  = aus;
                    match.HomePoints = heimPunkte;
                    match.AwayPoints = auswPunkte;

                    await _matchRepository.UpdateAsync(match).ConfigureAwait(false);
                }

                // Only the matchday named in the file is recalculated, followed by the usual
                // overall recalculations.
                await _playerPointsService.CalculatePointsForAllPlayersAsync(matchdayIdFromFile, ct).ConfigureAwait(false);

                await _calculateService.BigJackpotAsync(ct).ConfigureAwait(false);
                await _calculateService.SmallJackpotAsync(ct).ConfigureAwait(false);
                await _calculateService.SpecialTippsAsync(ct).ConfigureAwait(false);
                await _calculateService.PrizeMoneyAsync(ct).ConfigureAwait(false);

                return true;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("ImportFromDatAsync abgebrochen ({File})", filePath);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim ImportFromDatAsync für {File}", filePath);
                return false;
            }
        }

        public async Task<int> GetLatestMatchdayAsync()
        {
            // A missing current matchday is returned as 0, the same value the class uses for "no
            // matchday".
            return (await _matchRepository.GetCurrentMatchdayAsync()) ?? 0;
        }

        /// <summary>
        /// Pairs a player with the tips that are exported for them, already filtered to tips that
        /// have at least one goal value.
        /// </summary>
        private sealed record PlayerTipsExport(Player Player, List<PlayerTip> Tips);
    }
}
