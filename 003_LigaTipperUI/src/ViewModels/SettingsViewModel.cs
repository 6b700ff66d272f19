/*
 * Backs the settings screen. LoadAsync fills display options from App.UserSettings, the player
 * list from the Mitspieler table, and the scoring, prize and jackpot values from the first Start
 * row; SaveAsync writes them all back. Any property or player-list change made outside loading
 * sets IsDirty. SaveAsync rewrites the whole player table inside one transaction: it moves rows in
 * the tables mapped for Tip, Zusatztipp and Grafik onto temporary numbers, reinserts the players,
 * then points those rows at the final numbers. Snapshots taken at load and save decide which
 * recalculations run after commit, so SaveAsync depends on the state LoadAsync records.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using LigaTipper.Application.Configuration;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using LigaTipper.Infrastructure.Models;
using LigaTipper.UI.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Options;

namespace LigaTipper.UI.ViewModels;

/// <summary>
/// Mixes user-level display options, persisted through App.UserSettings, with league-wide values
/// stored in the database; only the league-wide point, prize and jackpot values take part in
/// recalculation decisions.
/// </summary>
public class SettingsViewModel : ObservableObject
{
    private readonly AppDbContext _dbContext;
    /// <summary>
    /// Player number each player had at the last load or save, keyed by player object.
    /// UpdatePlayerReferencesAsync treats it as the old number when remapping references, and
    /// treats an entry whose player is no longer in Mitspielers as a removed player.
    /// </summary>
    private readonly Dictionary<Mitspieler, int?> _originalMitspielerNumbers = new();
    private readonly PointsSettings _pointsSettings;
    private readonly IPlayerPointsService _playerPointsService;
    private readonly ICalculateService _calculateService;
    private readonly string _configuredMailAddress;
    /// <summary>
    /// Snapshot tuples of the calculation-relevant values as of the last load or save; SaveAsync
    /// compares them with the current values to choose recalculations.
    /// </summary>
    private (int DirectHit, int OneGoalAside, int GoalDiff, int GoalSum, int GoalsHomeOrAway, int Trend) _savedPointSettings;
    private (int Place1, int Place2, int Place3, int Place4, int Place5) _savedPrizeSettings;
    private (int JackpotMoney, int JackpotLimit) _savedBigJackpotSettings;
    /// <summary>
    /// Also carries the big jackpot limit, so changing JackpotLimit while the big jackpot is
    /// enabled counts as a daily jackpot change too.
    /// </summary>
    private (int DailyJackpotMoney, int JackpotLimit) _savedDailyJackpotSettings;

    private int _place1;
    private int _place2;
    private int _place3;
    private int _place4;
    private int _place5;
    private int _jackpotMoney;
    private int _jackpotLimit;
    private int _dailyJackpotMoney;
    private int _playersPerRow;
    private bool _isJackpotEnabled;
    private bool _isDailyJackpotEnabled;
    private bool _startImageAsBackground;
    private bool _isDirty;
    /// <summary>
    /// True while LoadAsync assigns properties, so the change handlers below do not mark those
    /// assignments as unsaved edits.
    /// </summary>
    private bool _isLoading;
    private Mitspieler? _selectedTipper;

    public SettingsViewModel(AppDbContext dbContext, IOptions<AppConfig> appConfig, PointsSettings pointsSettings,
        IPlayerPointsService playerPointsService, ICalculateService calculateService)
    {
        _dbContext = dbContext;
        _pointsSettings = pointsSettings;
        _playerPointsService = playerPointsService;
        _calculateService = calculateService;
        _configuredMailAddress = appConfig.Value.MailAdress;
        // Fallback order is user setting, then configuration, then 3. For example, a user value of
        // 0 with a configured 4 gives 4, and both at 0 give 3.
        _playersPerRow = App.UserSettings.TippersPerRow > 0
            ? App.UserSettings.TippersPerRow
            : appConfig.Value.PlayersPerRow > 0
                ? appConfig.Value.PlayersPerRow
                : 3;

        // IsDirty is excluded so that setting it back to false after load or save is not
        // immediately turned into true again by its own notification. Derived notifications such
        // as CustomStartImageFileName also count as changes.
        PropertyChanged += (_, e) =>
        {
            if (!_isLoading && e.PropertyName != nameof(IsDirty))
            {
                IsDirty = true;
            }
        };

        // Adding, removing or moving players marks the view model dirty. Edits inside a Mitspieler
        // object are not observed here; callers can report them through MarkDirty.
        Mitspielers.CollectionChanged += (_, _) =>
        {
            if (!_isLoading)
            {
                IsDirty = true;
            }
        };
    }

    public ObservableCollection<Mitspieler> Mitspielers { get; } = [];

    public int[] PlayersPerRowOptions { get; } = [2, 3, 4, 5, 6, 8, 10];

    /// <summary>
    /// These initial point values stay in effect when no Start row exists; LoadAsync uses the same
    /// numbers when a Start column is null.
    /// </summary>
    private int _directHit = 5;
    public int DirectHit { get => _directHit; set => SetProperty(ref _directHit, value); }

    private int _oneGoalAside = 3;
    public int OneGoalAside { get => _oneGoalAside; set => SetProperty(ref _oneGoalAside, value); }

    private int _goalDiff = 2;
    public int GoalDiff { get => _goalDiff; set => SetProperty(ref _goalDiff, value); }

    private int _goalSum = 2;
    public int GoalSum { get => _goalSum; set => SetProperty(ref _goalSum, value); }

    private int _goalsHomeOrAway = 2;
    public int GoalsHomeOrAway { get => _goalsHomeOrAway; set => SetProperty(ref _goalsHomeOrAway, value); }

    private int _trend = 1;
    public int Trend { get => _trend; set => SetProperty(ref _trend, value); }

    public int Place1 { get => _place1; set => SetProperty(ref _place1, value); }
    public int Place2 { get => _place2; set => SetProperty(ref _place2, value); }
    public int Place3 { get => _place3; set => SetProperty(ref _place3, value); }
    public int Place4 { get => _place4; set => SetProperty(ref _place4, value); }
    public int Place5 { get => _place5; set => SetProperty(ref _place5, value); }
    public int JackpotMoney { get => _jackpotMoney; set => SetProperty(ref _jackpotMoney, value); }
    public int JackpotLimit { get => _jackpotLimit; set => SetProperty(ref _jackpotLimit, value); }
    public int DailyJackpotMoney { get => _dailyJackpotMoney; set => SetProperty(ref _dailyJackpotMoney, value); }
    public int PlayersPerRow { get => _playersPerRow; set => SetProperty(ref _playersPerRow, value); }
    public bool IsJackpotEnabled { get => _isJackpotEnabled; set => SetProperty(ref _isJackpotEnabled, value); }
    public bool IsDailyJackpotEnabled { get => _isDailyJackpotEnabled; set => SetProperty(ref _isDailyJackpotEnabled, value); }
    private bool _highlightSelectedTipper = true;
    public bool HighlightSelectedTipper
    {
        get => _highlightSelectedTipper;
        set => SetProperty(ref _highlightSelectedTipper, value);
    }
    private bool _showRecordsIcon = true;
    public bool ShowRecordsIcon { get => _showRecordsIcon; set => SetProperty(ref _showRecordsIcon, value); }

    private bool _showSeasonTipsIcon = true;
    public bool ShowSeasonTipsIcon { get => _showSeasonTipsIcon; set => SetProperty(ref _showSeasonTipsIcon, value); }

    private string _selectedColorScheme = "Turquoise";
    public string SelectedColorScheme
    {
        get => _selectedColorScheme;
        // The value passes through ThemeManager.NormalizeSchemeId before it is stored, so reading
        // the property back may not return the exact string assigned.
        set => SetProperty(ref _selectedColorScheme, ThemeManager.NormalizeSchemeId(value));
    }

    private bool _useBackgroundGradient = true;
    public bool UseBackgroundGradient
    {
        get => _useBackgroundGradient;
        set => SetProperty(ref _useBackgroundGradient, value);
    }

    private string _customStartImagePath = string.Empty;
    public string CustomStartImagePath
    {
        get => _customStartImagePath;
        set
        {
            // SetProperty returns true only on an actual change, and only then is the derived file
            // name announced so bindings to it refresh.
            if (SetProperty(ref _customStartImagePath, value))
            {
                OnPropertyChanged(nameof(CustomStartImageFileName));
            }
        }
    }

    /// <summary>
    /// Returns just the file name, e.g. pics/logo.png gives logo.png; a blank or whitespace path
    /// gives an empty string.
    /// </summary>
    public string CustomStartImageFileName =>
        string.IsNullOrWhiteSpace(CustomStartImagePath)
            ? string.Empty
            : Path.GetFileName(CustomStartImagePath);

    private double _startImageSize = 300;
    public double StartImageSize
    {
        get => _startImageSize;
        set => SetProperty(ref _startImageSize, value);
    }

    private double _startImageOpacity = 0.25;
    public double StartImageOpacity
    {
        get => _startImageOpacity;
        set => SetProperty(ref _startImageOpacity, value);
    }

    public bool StartImageAsBackground
    {
        get => _startImageAsBackground;
        set => SetProperty(ref _startImageAsBackground, value);
    }

    private string _submissionEmail = string.Empty;
    public string SubmissionEmail
    {
        get => _submissionEmail;
        set => SetProperty(ref _submissionEmail, value);
    }

    public Mitspieler? SelectedTipper
    {
        get => _selectedTipper;
        set => SetProperty(ref _selectedTipper, value);
    }

    public IReadOnlyList<ColorSchemeOption> ColorSchemes => ThemeManager.Schemes;

    public bool IsDirty
    {
        get => _isDirty;
        // Only this class clears or sets the flag; outside code can raise it only through
        // MarkDirty.
        private set => SetProperty(ref _isDirty, value);
    }

    /// <summary>
    /// Order matters: properties are assigned with _isLoading set, then the flag is cleared,
    /// IsDirty is reset and the snapshots are taken from the loaded values.
    /// </summary>
    public async Task LoadAsync()
    {
        _isLoading = true;
        SelectedColorScheme = App.UserSettings.ColorScheme;
        UseBackgroundGradient = App.UserSettings.UseBackgroundGradient;
        CustomStartImagePath = App.UserSettings.CustomStartImagePath;
        // Out-of-range stored values are pulled into bounds. For example, a size of 50 becomes 100
        // and an opacity of 1.5 becomes 1.
        StartImageSize = Math.Clamp(App.UserSettings.StartImageSize, 100, 2000);
        StartImageOpacity = Math.Clamp(App.UserSettings.StartImageOpacity, 0, 1);
        StartImageAsBackground = App.UserSettings.StartImageAsBackground;
        HighlightSelectedTipper = App.UserSettings.HighlightSelectedTipper;
        ShowRecordsIcon = App.UserSettings.ShowRecordsIcon;
        ShowSeasonTipsIcon = App.UserSettings.ShowSeasonTipsIcon;

        Mitspielers.Clear();
        _originalMitspielerNumbers.Clear();
        // Players are read without tracking and ordered by number, so list order matches
        // numbering. Later edits do not pass through EF; SaveAsync writes them with its own SQL.
        foreach (var player in await _dbContext.Mitspielers.AsNoTracking().OrderBy(player => player.MitspielerNr).ToListAsync())
        {
            Mitspielers.Add(player);
            // Records the number as loaded, before any renumbering by MoveMitspieler.
            _originalMitspielerNumbers[player] = player.MitspielerNr;
        }

        var savedTipperId = App.UserSettings.SelectedTipperId;
        var savedTipperName = App.UserSettings.SelectedTipperName;
        // A tipper is restored only when the saved id is positive and the saved name is non-blank.
        // Matching uses the number alone, and no match leaves the selection null.
        SelectedTipper = savedTipperId > 0 && !string.IsNullOrWhiteSpace(savedTipperName)
            ? Mitspielers.FirstOrDefault(player => player.MitspielerNr == savedTipperId)
            : null;

        // Only the first Start row is read; if none exists, the point, prize and jackpot
        // properties keep their current values.
        var start = await _dbContext.Starts.AsNoTracking().FirstOrDefaultAsync();
        // Fallback chain: the stored e-mail, then the configured address, then an empty string.
        SubmissionEmail = start?.EMail ?? _configuredMailAddress ?? string.Empty;
        if (start is not null)
        {
            DirectHit = start.PktGenau ?? 5;
            OneGoalAside = start.PktDaneben ?? 3;
            GoalDiff = start.PktDifferenz ?? 2;
            GoalSum = start.PktGesamtzahl ?? 2;
            GoalsHomeOrAway = start.PktHoAtore ?? 2;
            Trend = start.PktTendenz ?? 1;
            Place1 = start._1platz ?? 0;
            Place2 = start._2platz ?? 0;
            Place3 = start._3platz ?? 0;
            Place4 = start._4platz ?? 0;
            Place5 = start._5platz ?? 0;
            JackpotMoney = start.Jackpot ?? 0;
            JackpotLimit = start.Jackpotgrenze ?? 0;
            DailyJackpotMoney = start.Tagesjackpot ?? 0;
            // Enabled flags are derived from the amounts. Because SaveAsync writes 0 for a
            // disabled jackpot, a disabled jackpot reloads as disabled.
            IsJackpotEnabled = JackpotMoney > 0;
            IsDailyJackpotEnabled = DailyJackpotMoney > 0;
        }

        _isLoading = false;
        IsDirty = false;
        CaptureSavedCalculationSettings();
    }

    public async Task SaveAsync()
    {
        // Nicknames are trimmed and compared case-insensitively, and blank names are skipped, so
        // "Max" and " max " collide while two empty names do not.
        var duplicateNickname = Mitspielers
            .Select(player => player.Mitspielername?.Trim())
            .Where(nickname => !string.IsNullOrWhiteSpace(nickname))
            .GroupBy(nickname => nickname!, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        // Throws before the database is touched, so nothing is written.
        if (duplicateNickname is not null)
        {
            throw new InvalidOperationException($"Der Nickname „{duplicateNickname}“ ist bereits vergeben.");
        }

        // Change flags are computed against the snapshots before anything is written; they steer
        // the recalculations after the transaction.
        var pointsSettingsChanged = _savedPointSettings != GetPointSettings();
        var prizeSettingsChanged = _savedPrizeSettings != GetPrizeSettings();
        var bigJackpotChanged = _savedBigJackpotSettings != GetBigJackpotSettings();
        var dailyJackpotChanged = _savedDailyJackpotSettings != GetDailyJackpotSettings();

        // The connection belongs to the EF context. It is opened here if needed and closed in the
        // outer finally whether or not saving succeeds.
        var connection = _dbContext.Database.GetDbConnection();
        try
        {
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            // Every statement below runs in this transaction. If any step throws, the transaction
            // is disposed without commit, and the exception skips the user-settings and
            // recalculation code.
            var transaction = await connection.BeginTransactionAsync();
            try
            {
                // SQLite defers foreign key checks until commit. This lets player rows be deleted
                // and reinserted while referencing rows temporarily hold numbers that have no
                // player row.
                await ExecuteAsync(connection, transaction, "PRAGMA defer_foreign_keys = ON");
                // Must run before the delete below, while the old numbers are still in the
                // referencing tables; it returns the temporary-to-final number map.
                var stagedPlayerReferences = await UpdatePlayerReferencesAsync(connection, transaction);

                await using var clearPlayersCommand = connection.CreateCommand();
                clearPlayersCommand.Transaction = transaction;
                // Every player row is removed and rebuilt from Mitspielers, so removed players
                // vanish and renumbered ones come back under their new numbers.
                clearPlayersCommand.CommandText = "DELETE FROM Mitspieler";
                await clearPlayersCommand.ExecuteNonQueryAsync();

                // Rows are inserted in collection order with each player's current number; null
                // fields become database NULL through the DBNull fallbacks.
                foreach (var player in Mitspielers)
                {
                    await using var insertPlayerCommand = connection.CreateCommand();
                    insertPlayerCommand.Transaction = transaction;
                    insertPlayerCommand.CommandText = """
                        INSERT INTO Mitspieler (MitspielerNr, Mitspielername, Farbe, MitSpielernameLang, EMail, PWD)
                        VALUES (@nr, @name, @farbe, @lang, @email, @pwd)
                        """;
                    var pId = insertPlayerCommand.CreateParameter();
                    pId.ParameterName = "@nr";
                    pId.Value = player.MitspielerNr ?? (object)DBNull.Value;
                    insertPlayerCommand.Parameters.Add(pId);
                    var pName = insertPlayerCommand.CreateParameter();
                    pName.ParameterName = "@name";
                    pName.Value = player.Mitspielername ?? (object)DBNull.Value;
                    insertPlayerCommand.Parameters.Add(pName);
                    var pColor = insertPlayerCommand.CreateParameter();
                    pColor.ParameterName = "@farbe";
                    pColor.Value = player.Farbe ?? (object)DBNull.Value;
                    insertPlayerCommand.Parameters.Add(pColor);
                    var pLong = insertPlayerCommand.CreateParameter();
                    pLong.ParameterName = "@lang";
                    pLong.Value = player.MitSpielernameLang ?? (object)DBNull.Value;
                    insertPlayerCommand.Parameters.Add(pLong);
                    var pMail = insertPlayerCommand.CreateParameter();
                    pMail.ParameterName = "@email";
                    pMail.Value = player.Email ?? (object)DBNull.Value;
                    insertPlayerCommand.Parameters.Add(pMail);
                    var pPwd = insertPlayerCommand.CreateParameter();
                    pPwd.ParameterName = "@pwd";
                    pPwd.Value = player.Pwd ?? (object)DBNull.Value;
                    insertPlayerCommand.Parameters.Add(pPwd);

                    await insertPlayerCommand.ExecuteNonQueryAsync();
                }

                // Moves the staged references from their temporary numbers to the final ones, now
                // that matching player rows exist again.
                await RestorePlayerReferencesAsync(connection, transaction, stagedPlayerReferences);

                await using var startCommand = connection.CreateCommand();
                startCommand.Transaction = transaction;
                // The statement has no WHERE clause, so it updates every Start row, while
                // LoadAsync reads only the first.
                startCommand.CommandText = """
                    UPDATE Start SET
                        Pkt_Genau = @directHit,
                        Pkt_Daneben = @oneGoalAside,
                        Pkt_Differenz = @goalDiff,
                        Pkt_Gesamtzahl = @goalSum,
                        Pkt_HoATore = @goalsHomeOrAway,
                        Pkt_Tendenz = @trend,
                        [1Platz] = @place1,
                        [2Platz] = @place2,
                        [3Platz] = @place3,
                        [4Platz] = @place4,
                        [5Platz] = @place5,
                        Jackpot = @jackpotMoney,
                        Jackpotgrenze = @jackpotLimit,
                        Tagesjackpot = @dailyJackpotMoney
                    """;
                startCommand.CommandText += ", eMail = @submissionEmail";

                AddParameter(startCommand, "@directHit", DirectHit);
                AddParameter(startCommand, "@oneGoalAside", OneGoalAside);
                AddParameter(startCommand, "@goalDiff", GoalDiff);
                AddParameter(startCommand, "@goalSum", GoalSum);
                AddParameter(startCommand, "@goalsHomeOrAway", GoalsHomeOrAway);
                AddParameter(startCommand, "@trend", Trend);
                AddParameter(startCommand, "@place1", Place1);
                AddParameter(startCommand, "@place2", Place2);
                AddParameter(startCommand, "@place3", Place3);
                AddParameter(startCommand, "@place4", Place4);
                AddParameter(startCommand, "@place5", Place5);
                // A disabled jackpot is stored as 0 for both amount and limit, matching the
                // greater-than-zero check in LoadAsync.
                AddParameter(startCommand, "@jackpotMoney", IsJackpotEnabled ? JackpotMoney : 0);
                AddParameter(startCommand, "@jackpotLimit", IsJackpotEnabled ? JackpotLimit : 0);
                AddParameter(startCommand, "@dailyJackpotMoney", IsDailyJackpotEnabled ? DailyJackpotMoney : 0);
                var pEmail = startCommand.CreateParameter();
                pEmail.ParameterName = "@submissionEmail";
                // A blank address is stored as NULL and any other address is trimmed, so LoadAsync
                // then falls back to the configured address.
                pEmail.Value = string.IsNullOrWhiteSpace(SubmissionEmail)
                    ? DBNull.Value
                    : SubmissionEmail.Trim();
                startCommand.Parameters.Add(pEmail);

                await startCommand.ExecuteNonQueryAsync();
                // Only after this commit do the in-memory originals and the user settings get
                // updated.
                await transaction.CommitAsync();
            }
            finally
            {
                await transaction.DisposeAsync();
            }

            // Refreshes the original numbers to what is now stored, so the next save remaps from
            // these numbers rather than from the ones loaded earlier.
            _originalMitspielerNumbers.Clear();
            foreach (var player in Mitspielers)
            {
                _originalMitspielerNumbers[player] = player.MitspielerNr;
            }

            App.UserSettings.TippersPerRow = PlayersPerRow;
            // With no selection, 0 and an empty name are stored, which LoadAsync treats as no
            // saved tipper.
            App.UserSettings.SelectedTipperId = SelectedTipper?.MitspielerNr ?? 0;
            App.UserSettings.SelectedTipperName = SelectedTipper?.Mitspielername ?? string.Empty;
            App.UserSettings.HighlightSelectedTipper = HighlightSelectedTipper;
            App.UserSettings.ShowRecordsIcon = ShowRecordsIcon;
            App.UserSettings.ShowSeasonTipsIcon = ShowSeasonTipsIcon;
            App.UserSettings.ColorScheme = SelectedColorScheme;
            App.UserSettings.UseBackgroundGradient = UseBackgroundGradient;
            App.UserSettings.CustomStartImagePath = CustomStartImagePath;
            App.UserSettings.StartImageSize = StartImageSize;
            App.UserSettings.StartImageOpacity = StartImageOpacity;
            App.UserSettings.StartImageAsBackground = StartImageAsBackground;
            App.UserSettings.Save();
            // Applies the saved scheme and gradient at once, so the theme matches the stored
            // settings.
            ThemeManager.ApplyTheme(SelectedColorScheme, UseBackgroundGradient);
        }
        finally
        {
            // Errors while closing are swallowed so they neither hide an exception from the save
            // nor turn a committed save into a failure.
            try { connection.Close(); }
            catch { }
        }

        // The shared PointsSettings instance is updated before recalculating, so the point
        // calculation run below reads the new values from it.
        if (pointsSettingsChanged)
        {
            _pointsSettings.DirectHit = DirectHit;
            _pointsSettings.OneGoalAside = OneGoalAside;
            _pointsSettings.GoalDiff = GoalDiff;
            _pointsSettings.GoalSum = GoalSum;
            _pointsSettings.GoalsHomeOrAway = GoalsHomeOrAway;
            _pointsSettings.Trend = Trend;
            // Detaches every entity the context tracks, so it no longer holds instances read
            // before the raw SQL writes.
            _dbContext.ChangeTracker.Clear();
            await RecalculatePlayedMatchdaysAsync();
            // This covers both jackpots, special tips and prize money. That is why the prize and
            // jackpot branches below run only when the point values did not change.
            await RecalculateDerivedResultsAsync();
        }
        
        // Prize money alone is recomputed when only the place amounts changed.
        if (prizeSettingsChanged && !pointsSettingsChanged)
        {
            await _calculateService.PrizeMoneyAsync();
        }

        if (!pointsSettingsChanged)
        {
            if (bigJackpotChanged)
            {
                await _calculateService.BigJackpotAsync();
            }

            // Because the daily snapshot includes JackpotLimit, a change to the big jackpot limit
            // while it is enabled recomputes both jackpots.
            if (dailyJackpotChanged)
            {
                await _calculateService.SmallJackpotAsync();
            }
        }

        // New snapshots make the next save compare against what was just written.
        CaptureSavedCalculationSettings();
        IsDirty = false;
    }

    /// <summary>
    /// Returns the smallest positive number not in use, ignoring players without a number. For
    /// example, numbers {1, 2, 4} give 3, and an empty list gives 1.
    /// </summary>
    public int GetNextAvailableMitspielerNr()
    {
        var occupiedNumbers = Mitspielers
            .Where(player => player.MitspielerNr.HasValue)
            .Select(player => player.MitspielerNr!.Value)
            .ToHashSet();
        var number = 1;
        while (occupiedNumbers.Contains(number))
        {
            number++;
        }

        return number;
    }

    /// <summary>
    /// Lets callers flag edits the change handlers cannot see, such as changes inside a Mitspieler
    /// object.
    /// </summary>
    public void MarkDirty() => IsDirty = true;

    /// <summary>
    /// Moves a player before or after a target and renumbers all players 1..n in list order. It
    /// returns false when either player is missing, both are the same, or the position would not
    /// change.
    /// </summary>
    public bool MoveMitspieler(Mitspieler draggedPlayer, Mitspieler targetPlayer, bool insertAfter)
    {
        var oldIndex = Mitspielers.IndexOf(draggedPlayer);
        var targetIndex = Mitspielers.IndexOf(targetPlayer);
        if (oldIndex < 0 || targetIndex < 0 || oldIndex == targetIndex)
        {
            return false;
        }

        // Removing the dragged item first shifts later indices down by one. For example, with five
        // players, dropping index 1 after index 3 gives 4, adjusted to 3; dropping index 3 before
        // index 4 gives 4, adjusted to 3, which equals the old index and returns false.
        var newIndex = targetIndex + (insertAfter ? 1 : 0);
        if (oldIndex < newIndex)
        {
            newIndex--;
        }

        // Keeps the target within the list so Move receives a valid index.
        newIndex = Math.Clamp(newIndex, 0, Mitspielers.Count - 1);
        if (oldIndex == newIndex)
        {
            return false;
        }

        // Move raises CollectionChanged, which marks the view model dirty. The renumbering then
        // changes MitspielerNr directly, and UpdatePlayerReferencesAsync later carries those new
        // numbers into the referencing tables.
        Mitspielers.Move(oldIndex, newIndex);
        for (var index = 0; index < Mitspielers.Count; index++)
        {
            Mitspielers[index].MitspielerNr = index + 1;
        }

        return true;
    }

    private (int DirectHit, int OneGoalAside, int GoalDiff, int GoalSum, int GoalsHomeOrAway, int Trend) GetPointSettings() =>
        (DirectHit, OneGoalAside, GoalDiff, GoalSum, GoalsHomeOrAway, Trend);

    private (int Place1, int Place2, int Place3, int Place4, int Place5) GetPrizeSettings() =>
        (Place1, Place2, Place3, Place4, Place5);

    /// <summary>
    /// A disabled jackpot counts as (0, 0), so switching it off while amounts remain set still
    /// registers as a change.
    /// </summary>
    private (int JackpotMoney, int JackpotLimit) GetBigJackpotSettings() =>
        (IsJackpotEnabled ? JackpotMoney : 0, IsJackpotEnabled ? JackpotLimit : 0);

    /// <summary>
    /// The second item is the big jackpot's limit, gated by IsJackpotEnabled rather than by the
    /// daily flag.
    /// </summary>
    private (int DailyJackpotMoney, int JackpotLimit) GetDailyJackpotSettings() =>
        (IsDailyJackpotEnabled ? DailyJackpotMoney : 0, IsJackpotEnabled ? JackpotLimit : 0);

    private void CaptureSavedCalculationSettings()
    {
        _savedPointSettings = GetPointSettings();
        _savedPrizeSettings = GetPrizeSettings();
        _savedBigJackpotSettings = GetBigJackpotSettings();
        _savedDailyJackpotSettings = GetDailyJackpotSettings();
    }

    /// <summary>
    /// Recalculates points for each matchday that has both fully entered tips and fully entered
    /// results. The integer quotient SpielNr / 10 is taken as the tip's matchday, e.g. 123 gives
    /// 12, and compared with SpieltagNr.
    /// </summary>
    private async Task RecalculatePlayedMatchdaysAsync()
    {
        var tippedMatchdays = await _dbContext.Tips
            .AsNoTracking()
            .Where(tip => tip.SpielNr.HasValue && tip.Heimtore.HasValue && tip.Auswärtstore.HasValue)
            .Select(tip => tip.SpielNr!.Value / 10)
            .Distinct()
            .ToListAsync();
        var completedMatchdays = await _dbContext.Spiels
            .AsNoTracking()
            .Where(match => match.SpieltagNr.HasValue && match.Heimtore.HasValue && match.Auswärtstore.HasValue)
            .Select(match => match.SpieltagNr!.Value)
            .Distinct()
            .ToListAsync();

        // Only matchdays found in both lists are processed, in ascending order.
        foreach (var matchdayNumber in tippedMatchdays.Intersect(completedMatchdays).OrderBy(day => day))
        {
            await _playerPointsService.CalculatePointsForAllPlayersAsync(matchdayNumber);
        }
    }

    /// <summary>
    /// Runs the four derived calculations one after another, with prize money last.
    /// </summary>
    private async Task RecalculateDerivedResultsAsync()
    {
        await _calculateService.BigJackpotAsync();
        await _calculateService.SmallJackpotAsync();
        await _calculateService.SpecialTippsAsync();
        await _calculateService.PrizeMoneyAsync();
    }

    /// <summary>
    /// First phase of renumbering. Each kept player's references move to a unique temporary number,
    /// and removed players' references are deleted. Going through temporary numbers lets numbers be
    /// swapped: if A goes from 1 to 2 and B from 2 to 1, a direct update of 1 to 2 would merge A's
    /// rows into B's.
    /// </summary>
    private async Task<Dictionary<int, int>> UpdatePlayerReferencesAsync(DbConnection connection, DbTransaction transaction)
    {
        // Membership uses object identity, so a player counts as kept only if the same instance is
        // still in the collection.
        var currentPlayers = Mitspielers.ToHashSet(ReferenceEqualityComparer.Instance);
        var originalPlayers = _originalMitspielerNumbers.ToList();
        var existingIds = originalPlayers
            .Where(entry => entry.Value.HasValue)
            .Select(entry => entry.Value!.Value)
            .ToList();
        // Duplicate old numbers would make a single UPDATE move several players' rows at once.
        if (existingIds.Count != existingIds.Distinct().Count())
        {
            throw new InvalidOperationException("Die gespeicherten Mitspieler-Nummern sind nicht eindeutig.");
        }

        var newIds = Mitspielers
            .Where(player => player.MitspielerNr.HasValue)
            .Select(player => player.MitspielerNr!.Value)
            .ToList();
        // Duplicate new numbers would give two players the same final rows.
        if (newIds.Count != newIds.Distinct().Count())
        {
            throw new InvalidOperationException("Die neuen Mitspieler-Nummern müssen eindeutig sein.");
        }

        // A kept player that had a number must still have one, or its staged references would have
        // no final target.
        if (originalPlayers.Where(entry => entry.Value.HasValue && currentPlayers.Contains(entry.Key))
            .Any(entry => !entry.Key.MitspielerNr.HasValue))
        {
            throw new InvalidOperationException("Für einen bestehenden Mitspieler fehlt die neue Mitspieler-Nummer.");
        }

        var referenceTables = GetPlayerReferenceTables();
        // Collects every number used in the reference tables and in the player table, so a
        // temporary number collides with nothing already stored.
        var occupiedIds = await ReadOccupiedPlayerIdsAsync(connection, transaction, referenceTables);
        // The counter is a long starting at int.MinValue, so temporary numbers are normally
        // negative, and stepping past int.MaxValue cannot overflow before the check below.
        var nextTemporaryId = (long)int.MinValue;
        var stagedReferences = new Dictionary<int, int>();

        // Players without an original number never had stored references and are skipped; newly
        // added players are not in the map at all.
        foreach (var (player, originalIdValue) in originalPlayers.Where(entry => entry.Value.HasValue))
        {
            var oldId = originalIdValue!.Value;
            if (currentPlayers.Contains(player))
            {
                while (nextTemporaryId <= int.MaxValue && occupiedIds.Contains((int)nextTemporaryId))
                {
                    nextTemporaryId++;
                }

                if (nextTemporaryId > int.MaxValue)
                {
                    throw new InvalidOperationException("Es konnte keine temporäre Mitspieler-Nummer erzeugt werden.");
                }

                // Each temporary number is reserved at once. For example, with nothing negative
                // occupied, the first kept player gets int.MinValue and the second gets
                // int.MinValue + 1.
                var temporaryId = (int)nextTemporaryId++;
                occupiedIds.Add(temporaryId);
                stagedReferences.Add(temporaryId, player.MitspielerNr!.Value);
                foreach (var table in referenceTables)
                {
                    await UpdateReferenceAsync(connection, transaction, table, oldId, temporaryId);
                }
            }
            else
            {
                // References of a player no longer in the collection are deleted from every
                // reference table.
                foreach (var table in referenceTables)
                {
                    await DeleteReferenceAsync(connection, transaction, table, oldId);
                }
            }
        }

        // Maps temporary number to final number for RestorePlayerReferencesAsync.
        return stagedReferences;
    }

    /// <summary>
    /// Second phase: after players are reinserted, rewrites each temporary number to its final
    /// number in every reference table.
    /// </summary>
    private async Task RestorePlayerReferencesAsync(
        DbConnection connection,
        DbTransaction transaction,
        IReadOnlyDictionary<int, int> stagedReferences)
    {
        var referenceTables = GetPlayerReferenceTables();
        foreach (var (temporaryId, finalId) in stagedReferences)
        {
            foreach (var table in referenceTables)
            {
                await UpdateReferenceAsync(connection, transaction, table, temporaryId, finalId);
            }
        }
    }

    /// <summary>
    /// Lists the referencing tables and columns; names are read from the EF model rather than
    /// written here.
    /// </summary>
    private List<PlayerReferenceTable> GetPlayerReferenceTables() =>
    [
        GetReferenceTable(typeof(Tip), nameof(Tip.MitspielerNr)),
        GetReferenceTable(typeof(Zusatztipp), nameof(Zusatztipp.Mitspieler)),
        GetReferenceTable(typeof(Grafik), nameof(Grafik.MitspielerNr))
    ];

    /// <summary>
    /// Resolves the physical table and column names for a mapped property, throwing if the entity,
    /// table or column cannot be found.
    /// </summary>
    private PlayerReferenceTable GetReferenceTable(Type entityType, string propertyName)
    {
        var entity = _dbContext.Model.FindEntityType(entityType)
            ?? throw new InvalidOperationException($"Das Entity {entityType.Name} ist nicht im Datenmodell registriert.");
        var tableName = entity.GetTableName()
            ?? throw new InvalidOperationException($"Für {entityType.Name} ist keine Tabelle definiert.");
        // The column name is asked for the specific table and schema, since a property's column
        // name can differ per store object.
        var storeObject = StoreObjectIdentifier.Table(tableName, entity.GetSchema());
        var columnName = entity.FindProperty(propertyName)?.GetColumnName(storeObject)
            ?? throw new InvalidOperationException($"Die Spalte {propertyName} für {entityType.Name} wurde nicht gefunden.");
        return new PlayerReferenceTable(tableName, columnName);
    }

    private async Task<HashSet<int>> ReadOccupiedPlayerIdsAsync(
        DbConnection connection,
        DbTransaction transaction,
        IEnumerable<PlayerReferenceTable> referenceTables)
    {
        var result = new HashSet<int>();
        var playerTable = GetReferenceTable(typeof(Mitspieler), nameof(Mitspieler.MitspielerNr));
        // The player table's own number column is added to the reference tables for this read.
        foreach (var table in referenceTables.Append(playerTable))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                $"SELECT {QuoteIdentifier(table.ColumnName)} FROM {QuoteIdentifier(table.TableName)} WHERE {QuoteIdentifier(table.ColumnName)} IS NOT NULL";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Values are converted with the invariant culture, since the provider may return
                // them as a type other than int.
                result.Add(Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture));
            }
        }

        return result;
    }

    private static async Task UpdateReferenceAsync(
        DbConnection connection,
        DbTransaction transaction,
        PlayerReferenceTable table,
        int oldId,
        int newId)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Rewrites every row in the given table whose player column equals oldId.
        command.CommandText =
            $"UPDATE {QuoteIdentifier(table.TableName)} SET {QuoteIdentifier(table.ColumnName)} = @newId WHERE {QuoteIdentifier(table.ColumnName)} = @oldId";
        AddParameter(command, "@newId", newId);
        AddParameter(command, "@oldId", oldId);
        await command.ExecuteNonQueryAsync();
    }

    private static async Task DeleteReferenceAsync(
        DbConnection connection,
        DbTransaction transaction,
        PlayerReferenceTable table,
        int playerId)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Removes every row in the given table whose player column equals playerId.
        command.CommandText =
            $"DELETE FROM {QuoteIdentifier(table.TableName)} WHERE {QuoteIdentifier(table.ColumnName)} = @playerId";
        AddParameter(command, "@playerId", playerId);
        await command.ExecuteNonQueryAsync();
    }

    private static async Task ExecuteAsync(DbConnection connection, DbTransaction transaction, string commandText)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = commandText;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote, e.g. ab"c becomes "ab""c",
    /// so table and column names from the model can be placed in SQL text.
    /// </summary>
    private static string QuoteIdentifier(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Adds an integer parameter; the UPDATE commands and the number remapping all bind ints
    /// through here.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, int value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Physical table name and player-number column name for one referencing table.
    /// </summary>
    private sealed record PlayerReferenceTable(string TableName, string ColumnName);
}
