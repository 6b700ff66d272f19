/*
 * Recomputes the current season's entries in a set of all-time ranking tables from players, their
 * scored tips and their extra points. The public method reads all data first. It builds per-player
 * season totals, best matchday sums and counts of tips worth exactly 1 to 10 points. It then
 * passes each list to UpdateRecordsAsync inside one transaction. That helper replaces a table's
 * current-season rows with the current values that reach its top ten and leaves rows of other
 * seasons as they are. The season string, trimmed in the constructor, is the key for every
 * comparison, delete and insert.
 */
namespace LigaTipper.Application.Services;

using LigaTipper.Application.Configuration;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Infrastructure.Data;
using LigaTipper.Infrastructure.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

public sealed class SeasonRecordService : ISeasonRecordService
{
    /// <summary>
    /// Number of places in each ranking, and also the highest exact point value that gets its own
    /// count table in the loop below.
    /// </summary>
    private const int RankingSize = 10;
    private readonly AppDbContext _db;
    private readonly string _season;

    public SeasonRecordService(AppDbContext db, IOptions<AppConfig> appConfig)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));

        // Checking the season once here means every later comparison and SQL statement can rely on
        // a non-blank, trimmed value.
        if (string.IsNullOrWhiteSpace(appConfig.Value.Season))
        {
            throw new InvalidOperationException("Die aktuelle Saison ist nicht konfiguriert.");
        }

        _season = appConfig.Value.Season.Trim();
    }

    public async Task UpdateCurrentSeasonRecordsAsync(CancellationToken ct = default)
    {
        // Players without a number or with an empty name are skipped; the null-forgiving operators
        // in the in-memory conversion rely on this filter.
        var playerView = await _db.Mitspielers
            .AsNoTracking()
            .Where(player => player.MitspielerNr != null && player.Mitspielername != null && player.Mitspielername != string.Empty)
            .Select(player => new { player.MitspielerNr, player.Mitspielername })
            .ToListAsync(ct);
        var players = playerView
            .Select(player => new PlayerName(player.MitspielerNr!.Value, player.Mitspielername!))
            .ToList();

        // With no players, nothing more is read and no table is changed, so existing rankings stay
        // as they are.
        if (players.Count == 0)
        {
            return;
        }

        var playerIds = players.Select(player => player.Id).Distinct().ToList();

        // Only tips with a positive game number and a set point value count, and only for the
        // players loaded above.
        var tipView = await _db.Tips
            .AsNoTracking()
            .Where(tip =>
                tip.MitspielerNr != null &&
                playerIds.Contains(tip.MitspielerNr.Value) &&
                tip.SpielNr != null &&
                tip.SpielNr > 0 &&
                tip.Punkte != null)
            .Select(tip => new
            {
                tip.MitspielerNr,
                tip.SpielNr,
                tip.Punkte
            })
            .ToListAsync(ct);
        // Integer division turns the game number into a matchday key, so game numbers 31 and 38
        // both become matchday 3 and are summed together below.
        var tips = tipView
            .Select(tip => new TipScore(
                tip.MitspielerNr!.Value,
                tip.SpielNr!.Value / 10,
                tip.Punkte!.Value))
            .ToList();

        // Gives one extra-points value per player, with missing points counted as 0.
        // ToDictionaryAsync throws if a player has more than one row, which stops the run before
        // the transaction starts.
        var extraPointView = await _db.Zusatztipps
            .AsNoTracking()
            .Where(extra => extra.Mitspieler != null && playerIds.Contains(extra.Mitspieler.Value))
            .Select(extra => new
            {
                PlayerId = extra.Mitspieler!.Value,
                Points = extra.Punkte ?? 0,
            })
            .ToDictionaryAsync(extra => extra.PlayerId, extra => extra.Points, ct);

        var tipsByPlayer = tips
            .GroupBy(tip => tip.PlayerId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // The season total is all tip points plus extra points. A player with neither gets 0,
        // which UpdateRecordsAsync later drops as non-positive.
        var totalRecords = players
            .Select(player => new SeasonRecord(
                player.Name.Trim(),
                (tipsByPlayer.GetValueOrDefault(player.Id)?.Sum(tip => tip.Points) ?? 0) +
                extraPointView.GetValueOrDefault(player.Id),
                _season))
            .ToList();

        var singleRecords = players
            .Select(player =>
            {
                var playerTips = tipsByPlayer.GetValueOrDefault(player.Id);
                // Groups tips by matchday key, sums each group and takes the maximum; matchdays
                // worth 7 and 12 give 12.
                var bestMatchdayPoints = playerTips == null
                    ? 0
                    : playerTips
                        .GroupBy(tip => tip.Matchday)
                        .Select(group => group.Sum(tip => tip.Points))
                        .DefaultIfEmpty(0)
                        .Max();

                return new SeasonRecord(player.Name.Trim(), bestMatchdayPoints, _season);
            })
            .ToList();

        // All table rewrites share this transaction. If any statement throws, disposal without
        // CommitAsync rolls back, so no table keeps its season rows deleted without the reinserts.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        await UpdateRecordsAsync(
            _db.EwigGesamts.AsNoTracking(),
            row => row.Name,
            row => row.Punkte,
            row => row.Saison,
            "EwigGesamt",
            "Punkte",
            totalRecords,
            ct);

        await UpdateRecordsAsync(
            _db.EwigEinzels.AsNoTracking(),
            row => row.Name,
            row => row.Punkte,
            row => row.Saison,
            "EwigEinzel",
            "Punkte",
            singleRecords,
            ct);

        // Each exact score has its own table, and the value is how many of a player's tips earned
        // exactly scoreValue points.
        for (var scoreValue = 1; scoreValue <= RankingSize; scoreValue++)
        {
            var scoreCountRecords = players
                .Select(player =>
                {
                    var playerTips = tipsByPlayer.GetValueOrDefault(player.Id);
                    var count = playerTips?.Count(tip => tip.Points == scoreValue) ?? 0;
                    return new SeasonRecord(player.Name.Trim(), count, _season);
                })
                .ToList();

            await UpdateTopNRecordsAsync(scoreValue, scoreCountRecords, ct);
        }

        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Maps an exact point value to its table, which keeps the count in its Anzahl column; values
    /// outside 1 to 10 throw.
    /// </summary>
    private Task UpdateTopNRecordsAsync(int points, IReadOnlyList<SeasonRecord> records, CancellationToken ct)
        => points switch
        {
            1 => UpdateRecordsAsync(_db.Ewig1ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig1er", "Anzahl", records, ct),
            2 => UpdateRecordsAsync(_db.Ewig2ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig2er", "Anzahl", records, ct),
            3 => UpdateRecordsAsync(_db.Ewig3ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig3er", "Anzahl", records, ct),
            4 => UpdateRecordsAsync(_db.Ewig4ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig4er", "Anzahl", records, ct),
            5 => UpdateRecordsAsync(_db.Ewig5ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig5er", "Anzahl", records, ct),
            6 => UpdateRecordsAsync(_db.Ewig6ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig6er", "Anzahl", records, ct),
            7 => UpdateRecordsAsync(_db.Ewig7ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig7er", "Anzahl", records, ct),
            8 => UpdateRecordsAsync(_db.Ewig8ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig8er", "Anzahl", records, ct),
            9 => UpdateRecordsAsync(_db.Ewig9ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig9er", "Anzahl", records, ct),
            10 => UpdateRecordsAsync(_db.Ewig10ers.AsNoTracking(), row => row.Name, row => row.Anzahl, row => row.Saison, "Ewig10er", "Anzahl", records, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(points))
        };

    /// <summary>
    /// Rewrites one table's current-season rows. Other seasons are only read, to set the bar a
    /// current value must reach to enter the top ten.
    /// </summary>
    private async Task UpdateRecordsAsync<TRecord>(
        IQueryable<TRecord> source,
        Func<TRecord, string?> getName,
        Func<TRecord, int?> getValue,
        Func<TRecord, string?> getSeason,
        string tableName,
        string valueColumn,
        IReadOnlyList<SeasonRecord> currentRecords,
        CancellationToken ct)
        where TRecord : class
    {
        // Reads the whole table. Null names and seasons become empty strings and null values
        // become 0, so the filters below need no null checks.
        var preservedHistory = (await source.ToListAsync(ct))
            .Select(record => new SeasonRecord(getName(record) ?? string.Empty, getValue(record) ?? 0, getSeason(record) ?? string.Empty))
            .ToList();
        // Names that differ only in case or surrounding spaces merge into one record that keeps
        // the larger value and the spelling of the first occurrence.
        var currentRecordsForSeason = currentRecords
            .Where(record => !string.IsNullOrWhiteSpace(record.Name))
            .GroupBy(record => record.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new SeasonRecord(
                group.First().Name.Trim(),
                group.Max(record => record.Value),
                _season))
            .ToList();
        var currentNames = currentRecordsForSeason
            .Select(record => record.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Current-season rows for names not recomputed now are kept and reinserted after the
        // delete, without any threshold check.
        var preservedCurrentRecords = preservedHistory
            .Where(record => IsCurrentSeason(record.Season) && !currentNames.Contains(record.Name.Trim()))
            .ToList();
        // The ranking pool is every stored positive row except the current-season rows being
        // replaced, plus the new positive values, sorted highest first.
        var competitiveValues = preservedHistory
            .Where(record => !IsCurrentSeason(record.Season) || !currentNames.Contains(record.Name.Trim()))
            .Where(record => record.Value > 0 && !string.IsNullOrWhiteSpace(record.Name))
            .Select(record => record.Value)
            .Concat(currentRecordsForSeason
                .Where(record => record.Value > 0)
                .Select(record => record.Value))
            .OrderByDescending(value => value)
            .ToList();
        // The tenth-highest value is the entry bar; with fewer than ten values there is no bar.
        // Example: the pool 40, 35, 30, 30, 28, 25, 22, 20, 18, 15, 12 gives 15, so a current 15
        // qualifies and a 12 does not; all ties at the bar qualify.
        var minimumTopTenValue = competitiveValues.Count < RankingSize
            ? (int?)null
            : competitiveValues[RankingSize - 1];
        var qualifyingRecords = currentRecordsForSeason
            .Where(record => record.Value > 0 &&
                (!minimumTopTenValue.HasValue || record.Value >= minimumTopTenValue.Value))
            .ToList();

        // Deletes the season's rows with the same trimmed, case-insensitive match that
        // IsCurrentSeason uses. The season goes in as a parameter, while table and column names
        // are written into the SQL text.
        await _db.Database.ExecuteSqlRawAsync(
            $"DELETE FROM \"{tableName}\" WHERE TRIM(\"Saison\") = {{0}} COLLATE NOCASE",
            [_season],
            ct);

        // Every row is inserted with the configured season spelling, so preserved rows are stored
        // under the trimmed value.
        foreach (var record in preservedCurrentRecords.Concat(qualifyingRecords))
        {
            await _db.Database.ExecuteSqlRawAsync(
                $"INSERT INTO \"{tableName}\" (\"Name\", \"{valueColumn}\", \"Saison\") VALUES ({{0}}, {{1}}, {{2}})",
                [record.Name, record.Value, _season],
                ct);
        }
    }

    private bool IsCurrentSeason(string season)
        => string.Equals(season.Trim(), _season, StringComparison.OrdinalIgnoreCase);

    private sealed record PlayerName(int Id, string Name);

    private sealed record TipScore(int PlayerId, int Matchday, int Points);

    /// <summary>
    /// Value holds points or a tip count, depending on the target table.
    /// </summary>
    private sealed record SeasonRecord(string Name, int Value, string Season);
}
