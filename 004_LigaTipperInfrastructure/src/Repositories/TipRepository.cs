/*
 * Stores player tips in the Tips table through the EF Core context, maps rows to PlayerTip
 * objects, and scores them against match results read from Spiels. Match ids carry the match day:
 * SpielNr is matchDay * 10 plus a match number, so each method turns a match day into a numeric
 * SpielNr range. Both scoring methods first delete a player's rows for the day and then insert
 * fresh ones inside one transaction, writing an all-null row for any match without a usable tip.
 * Ranking stats and points settings are read without tracking, and the settings come from the
 * first Starts row, with built-in defaults.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Services;
using LigaTipper.Infrastructure.Data;
using LigaTipper.Infrastructure.Models;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Repositories;

public class TipRepository : ITipRepository
{
    /// <summary>
    /// All methods share this context and its change tracker, so entities added by one method are
    /// written by whichever SaveChangesAsync call comes next.
    /// </summary>
    private readonly AppDbContext _db;

    public TipRepository(AppDbContext db)
    {
        _db = db;
    }

    public async Task<List<PlayerTip>> GetTipsForPlayerAsync(int? playerId, int matchDay, CancellationToken ct = default)
    {
        // For matchDay 3 this reads SpielNr 31 through 40.
        int matchDayStart = (matchDay * 10) + 1;
        int matchDayEnd = matchDayStart + 9;

        var tips = await _db.Tips
            .Where(t => t.MitspielerNr == playerId &&
                        t.SpielNr >= matchDayStart &&
                        t.SpielNr <= matchDayEnd)
            .Select(t => new PlayerTip
            {
                MatchId = t.SpielNr ?? 0,
                TipId = t.TipNr ?? 0,
                PlayerId = t.MitspielerNr ?? 0,
                HomeGoals = t.Heimtore,
                AwayGoals = t.Auswärtstore,
                Points = t.Punkte
            })
            .ToListAsync(ct);

        return tips;
    }

    public async Task AddOrUpdateTipAsync(PlayerTip tip, CancellationToken ct = default)
    {
        // The tip is found by match and player, not by TipNr, and the first matching row is the
        // one updated.
        var existing = await _db.Tips
            .FirstOrDefaultAsync(t => t.SpielNr == tip.MatchId && t.MitspielerNr == tip.PlayerId, ct);

        if (existing is not null)
        {
            existing.Heimtore = tip.HomeGoals;
            existing.Auswärtstore = tip.AwayGoals;
            existing.Punkte = tip.Points;
        }
        else
        {
            _db.Tips.Add(new Tip
            {
                SpielNr = tip.MatchId,
                MitspielerNr = tip.PlayerId,
                Heimtore = tip.HomeGoals,
                Auswärtstore = tip.AwayGoals,
                Punkte = tip.Points
            });
        }

        // An update and an insert are both written by this single save.
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteTipsForPlayerAsync(int? playerId, int matchDay, CancellationToken ct = default)
    {
        // For matchDay 3 this removes SpielNr 30 through 39.
        int matchDayStart = (matchDay * 10);
        int matchDayEnd = matchDayStart + 9;

        var existing = await _db.Tips
            .Where(t => t.MitspielerNr == playerId &&
                        t.SpielNr >= matchDayStart &&
                        t.SpielNr <= matchDayEnd)
            .ToListAsync(ct);

        // When nothing matched, the save is skipped.
        if (existing.Any())
        {
            _db.Tips.RemoveRange(existing);
            await _db.SaveChangesAsync(ct);
        }
    }

    public async Task CalculatePointsForPlayerAsync(int matchDay, int? playerId, List<PlayerTip> tips, PointsCalculator calculator, CancellationToken ct = default)
    {
        // First delete existing tips. The delete and the insert below share one transaction, so
        // a failed or cancelled insert rolls the delete back.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        // The delete saves its own changes, but they stay inside the open transaction until the
        // commit below.
        await DeleteTipsForPlayerAsync(playerId, matchDay, ct);

        // Then insert new tips with points
        for (int i = 1; i <= 9; i++)
        {
            // i runs from 1 to 9, so matchDay 3 writes SpielNr 31 through 39 and every slot gets a
            // row, even one with no tip.
            int spielNr = (matchDay * 10) + i;
            var tip = tips.FirstOrDefault(t => t.MatchId == spielNr);

            // A missing tip, or one with only one goal value, is stored as an all-null row.
            if (tip is null || tip.HomeGoals is null || tip.AwayGoals is null)
            {
                _db.Tips.Add(new Tip
                {
                    SpielNr = spielNr,
                    MitspielerNr = playerId,
                    Heimtore = null,
                    Auswärtstore = null,
                    Punkte = null
                });
                continue;
            }

            // This runs one query per filled tip, so a day can take up to nine match lookups.
            var match = await _db.Spiels.FirstOrDefaultAsync(s => s.SpielNr == spielNr, ct);

            // Points are set only when both Hpunkte and Apunkte are present; missing match goals
            // are then passed as 0.
            if (match is null || match.Hpunkte is null || match.Apunkte is null)
            {
                // Points are written back into the caller's PlayerTip objects as well as into the
                // new rows.
                tip.Points = null;
            }
            else
            {
                tip.Points = calculator.CalculatePoints(
                    match.Heimtore ?? 0,
                    match.Auswärtstore ?? 0,
                    tip.HomeGoals.Value,
                    tip.AwayGoals.Value,
                    match.Hpunkte.Value);
            }

            _db.Tips.Add(new Tip
            {
                SpielNr = spielNr,
                MitspielerNr = playerId,
                Heimtore = tip.HomeGoals,
                Auswärtstore = tip.AwayGoals,
                Punkte = tip.Points
            });
        }

        // All inserted rows are saved in one batch before the commit. If the method stops before
        // the commit, disposing the transaction rolls back both the delete and the insert.
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }

    public async Task RecalculatePointsForPlayersAsync(int matchDay, IReadOnlyList<Player> players, PointsCalculator calculator, CancellationToken ct = default)
    {
        // Distinct ids make sure a player listed twice gets only one set of rows.
        var playerIds = players.Select(player => player.Id).Distinct().ToList();
        int firstMatchId = (matchDay * 10) + 1;
        // For matchDay 3 tips and matches are loaded for SpielNr 31 through 39.
        int lastMatchId = firstMatchId + 8;

        var existingTips = await _db.Tips
            .Where(t => playerIds.Contains(t.MitspielerNr) &&
                        t.SpielNr >= firstMatchId &&
                        t.SpielNr <= lastMatchId)
            .Select(t => new PlayerTip
            {
                MatchId = t.SpielNr ?? 0,
                PlayerId = t.MitspielerNr ?? 0,
                HomeGoals = t.Heimtore,
                AwayGoals = t.Auswärtstore,
                Points = t.Punkte
            })
            .ToListAsync(ct);

        var matches = await _db.Spiels
            .Where(s => s.SpielNr >= firstMatchId && s.SpielNr <= lastMatchId)
            .Select(s => new
            {
                s.SpielNr,
                s.Heimtore,
                s.Auswärtstore,
                s.Hpunkte,
                s.Apunkte
            })
            .ToListAsync(ct);

        // Matches are keyed by SpielNr, with a null id mapped to 0.
        var matchesById = matches.ToDictionary(match => match.SpielNr ?? 0);
        // When several rows exist for the same player and match, only the first one is kept.
        var tipsByPlayerAndMatch = existingTips
            .GroupBy(tip => (tip.PlayerId, tip.MatchId))
            .ToDictionary(group => group.Key, group => group.First());

        // The delete range for matchDay 3 is SpielNr 30 through 39, so rows at 30 are removed but
        // not loaded or rewritten.
        var firstDeletedMatchId = matchDay * 10;
        var lastDeletedMatchId = firstDeletedMatchId + 9;

        // ExecuteDeleteAsync runs in the database at once, outside the change tracker and before
        // SaveChangesAsync. That is why the existing tips and matches are loaded into memory
        // first, and why the delete and the save share one transaction: a failed or cancelled
        // save rolls the delete back.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        await _db.Tips
            .Where(t => playerIds.Contains(t.MitspielerNr) &&
                        t.SpielNr >= firstDeletedMatchId &&
                        t.SpielNr <= lastDeletedMatchId)
            .ExecuteDeleteAsync(ct);

        // The capacity allows nine rows per player.
        var recalculatedTips = new List<Tip>(players.Count * 9);

        foreach (var playerId in playerIds)
        {
            for (int matchId = firstMatchId; matchId <= lastMatchId; matchId++)
            {
                // A null player id is looked up as 0, the same mapping used for PlayerId when the
                // tips were loaded.
                tipsByPlayerAndMatch.TryGetValue((playerId ?? 0, matchId), out var tip);

                // An absent tip, or one missing either goal value, becomes an all-null row.
                if (tip?.HomeGoals is null || tip.AwayGoals is null)
                {
                    recalculatedTips.Add(new Tip
                    {
                        SpielNr = matchId,
                        MitspielerNr = playerId,
                        Heimtore = null,
                        Auswärtstore = null,
                        Punkte = null
                    });
                    continue;
                }

                // Points stay null unless the match exists and both of its point columns are set.
                int? points = null;
                if (matchesById.TryGetValue(matchId, out var match) &&
                    match.Hpunkte is not null &&
                    match.Apunkte is not null)
                {
                    points = calculator.CalculatePoints(
                        match.Heimtore ?? 0,
                        match.Auswärtstore ?? 0,
                        tip.HomeGoals.Value,
                        tip.AwayGoals.Value,
                        match.Hpunkte.Value);
                }

                recalculatedTips.Add(new Tip
                {
                    SpielNr = matchId,
                    MitspielerNr = playerId,
                    Heimtore = tip.HomeGoals,
                    Auswärtstore = tip.AwayGoals,
                    Punkte = points
                });
            }
        }

        // All new rows are added and saved together, and then the commit makes the delete and the
        // insert permanent together.
        _db.Tips.AddRange(recalculatedTips);
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }

    public async Task<List<PlayerTip>> GetAllTipsForPlayerAsync(int? playerId, CancellationToken ct = default)
    {
        var tips = await _db.Tips
            .Where(t => t.MitspielerNr == playerId)
            .Select(t => new PlayerTip
            {
                MatchId = t.SpielNr ?? 0,
                TipId = t.TipNr ?? 0,
                PlayerId = t.MitspielerNr ?? 0,
                HomeGoals = t.Heimtore,
                AwayGoals = t.Auswärtstore,
                Points = t.Punkte
            })
            .ToListAsync(ct);

        return tips;
    }

    public async Task<int> GetTotalPointsForPlayerAsync(int? playerId, CancellationToken ct = default)
    {
        // Rows with null Punkte add nothing to the sum.
        var total = await _db.Tips
            .Where(t => t.MitspielerNr == playerId)
            .SumAsync(t => t.Punkte, ct);

        // A player with no scored rows gets 0.
        return total ?? 0;
    }

    public async Task<PlayerRankingStats> GetRankingStatsForPlayerAsync(int? playerId, CancellationToken ct = default)
    {
        // The settings are loaded first, so the calculator and the points per hit type use the
        // same values.
        var pointsSettings = await GetPointsSettingsAsync(ct).ConfigureAwait(false);
        var calculator = new PointsCalculator(pointsSettings);

        // The inner join drops tips that have no match row, and the filter keeps only pairs where
        // the tip and the result both have two goal values.
        var stats = await (
            from tip in _db.Tips.AsNoTracking()
            join match in _db.Spiels.AsNoTracking() on tip.SpielNr equals match.SpielNr
            where tip.MitspielerNr == playerId &&
                  tip.Heimtore != null &&
                  tip.Auswärtstore != null &&
                  match.Heimtore != null &&
                  match.Auswärtstore != null
            select new
            {
                MatchHome = match.Heimtore!.Value,
                MatchAway = match.Auswärtstore!.Value,
                TipHome = tip.Heimtore!.Value,
                TipAway = tip.Auswärtstore!.Value
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var result = new PlayerRankingStats();

        foreach (var item in stats)
        {
            // The home value from MatchPoints.Calculate, or 0 when it is null, is passed to
            // DetermineHitType as the match points.
            var matchPoints = MatchPoints.Calculate(item.MatchHome, item.MatchAway).homePoints ?? 0;
            var hitType = calculator.DetermineHitType(item.MatchHome, item.MatchAway, item.TipHome, item.TipAway, matchPoints);
            // A tip with no hit type adds nothing to the stats.
            if (hitType is { } type)
            {
                result.AddHit(type, calculator.Settings.GetPoints(type));
            }
        }

        return result;
    }

    public async Task<PointsSettings> GetPointsSettingsAsync(CancellationToken ct = default)
    {
        // Only the first Starts row is read. When there is no row, or a column is null, the
        // default for that setting is used: 5, 3, 2, 2, 2 and 1.
        var start = await _db.Starts.AsNoTracking().FirstOrDefaultAsync(ct);

        return new PointsSettings
        {
            DirectHit = start?.PktGenau ?? 5,
            OneGoalAside = start?.PktDaneben ?? 3,
            GoalDiff = start?.PktDifferenz ?? 2,
            GoalSum = start?.PktGesamtzahl ?? 2,
            GoalsHomeOrAway = start?.PktHoAtore ?? 2,
            Trend = start?.PktTendenz ?? 1
        };
    }
}
