/*
 * Computes and stores the league's payouts and bonus points from the tip data reached through
 * Entity Framework: the big and daily jackpots per matchday, the final prize money ranking, and
 * the points for season-long extra tips. Each of these methods recomputes its results from scratch
 * and replaces or overwrites what was stored before. The jackpot and prize methods read the first
 * Starts row as their settings on each call. The constructor reads that row once to build the
 * shared PointsCalculator exposed as Calculator, while PrizeMoneyAsync builds its own calculator
 * from a fresh read. The two SpecialTippsAsync overloads score extra tips the same way, against
 * the order of the overall table returned by the team repository.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Services;
using LigaTipper.Infrastructure.Data;
using LigaTipper.Infrastructure.Models;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Application.Services
{
    public class CalculateService : ICalculateService
    {
        /// <summary>
        /// Database context shared by all methods. The constructor and the jackpot and prize
        /// methods each read the first Starts row from it.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// Built once in the constructor, so point settings changed in the database afterwards are
        /// not seen by this instance.
        /// </summary>
        private readonly PointsCalculator _calculator;
        /// <summary>
        /// Supplies the overall table whose order drives the extra-tip scoring.
        /// </summary>
        private readonly ITeamRepository _teamRepository;

        /// <summary>Berechnungsobjekt mit den Punkteeinstellungen aus der Datenbank.</summary>
        public PointsCalculator Calculator => _calculator;

        /// <summary>
        /// Both dependencies must be non-null. The constructor queries the database at once, so
        /// creating the service needs a working connection.
        /// </summary>
        public CalculateService(AppDbContext db, ITeamRepository teamRepository)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _teamRepository = teamRepository ?? throw new ArgumentNullException(nameof(teamRepository));

            // Synchronous read of the first settings row. With no row, PointsSettings keeps its
            // own defaults; with a row, each null column falls back separately to the number given
            // below.
            var start = _db.Starts.AsNoTracking().FirstOrDefault();

            var settings = start == null
                ? new PointsSettings()
                : new PointsSettings
                {
                    DirectHit = start.PktGenau ?? 5,
                    OneGoalAside = start.PktDaneben ?? 3,
                    GoalDiff = start.PktDifferenz ?? 2,
                    GoalSum = start.PktGesamtzahl ?? 2,
                    GoalsHomeOrAway = start.PktHoAtore ?? 2,
                    Trend = start.PktTendenz ?? 1
                };

            _calculator = new PointsCalculator(settings);
        }

        /// <summary>
        /// Berechnet den großen Jackpot je Spieltag 1–34.
        /// Erreicht an einem Spieltag kein Tipper die festgelegte Punktegrenze, wird der Betrag auf den nächsten Spieltag vorgetragen.
        /// Sonst erhält der punktbeste Tipper den gesamten Topf; bei mehreren gleichpunktigen Tippern wird der Betrag geteilt.
        /// </summary>
        public async Task BigJackpotAsync(CancellationToken ct = default)
        {
            var start = await _db.Starts
                .AsNoTracking()
                .FirstOrDefaultAsync(ct);

            // Jackpot is the season total, split evenly over 34 matchdays. A missing row or a null
            // Jackpot gives 0, which ends the method right after the delete.
            double jackpotPerSpieltag = (start?.Jackpot / 34) ?? 0;
            // With a limit of 0, any player whose matchday sum is at least 0 qualifies.
            int limit = start?.Jackpotgrenze ?? 0;
            // The pool for matchday 1 starts with one share, and each matchday without an eligible
            // player adds another share.
            double rolloverPool = jackpotPerSpieltag;

            // Old results are deleted directly in the database before the amount is checked, so a
            // zero amount leaves the table empty rather than stale.
            await _db.Jackpots.ExecuteDeleteAsync(ct);

            if (jackpotPerSpieltag <= 0d)
            {
                return;
            }

            var jackpots = new List<Jackpot>();
            // Sums each player's tip points per matchday. Integer division of the game number by
            // 10 gives the matchday, so game numbers 10 to 19 form matchday 1 and 340 to 349 form
            // matchday 34. The grouping key is the player's name, not the player number.
            var rows = await (from tip in _db.Tips
                              join m in _db.Mitspielers on tip.MitspielerNr equals m.MitspielerNr
                              where tip.SpielNr >= 10 && tip.SpielNr <= 349
                              group tip by new { Matchday = (tip.SpielNr ?? 0) / 10, m.Mitspielername } into g
                              select new
                              {
                                  Matchday = g.Key.Matchday,
                                  Name = g.Key.Mitspielername,
                                  Points = g.Sum(t => t.Punkte ?? 0)
                              })
                .ToListAsync(ct);

            // Each matchday's list is sorted by points, descending. The eligible filter below
            // keeps that order, so its first entry holds the top score.
            var byMatchday = rows.GroupBy(g => g.Matchday).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Points).ToList());

            for (int matchday = 1; matchday <= 34; matchday++)
            {
                ct.ThrowIfCancellationRequested();

                // A matchday with no tips gets an empty list, which leads to a rollover.
                if (!byMatchday.TryGetValue(matchday, out var standings))
                {
                    standings = [];
                }

                // Eligible means reaching the limit. For example, with a limit of 10 and sums of
                // 12, 10 and 9, the players with 12 and 10 are kept.
                var eligible = standings.Where(x => x.Points >= limit).ToList();

                if (!eligible.Any())
                {
                    rolloverPool += jackpotPerSpieltag;
                    continue;
                }

                var topPoints = eligible.First().Points;
                // Every eligible player with the top score counts as a winner, and the pool is
                // split among them.
                var topWinners = eligible.Where(g => g.Points == topPoints).ToList();

                if (topWinners.Count == 1)
                {
                    // A sole winner takes the whole pool unrounded, and the pool resets to one
                    // share for the next matchday.
                    var w = topWinners[0];
                    jackpots.Add(new Jackpot
                    {
                        SpieltagNr = matchday,
                        Mitspieler = w.Name,
                        Geld = rolloverPool,
                        Punkte = w.Points
                    });

                    rolloverPool = jackpotPerSpieltag;
                    continue;
                }

                // Ties split the pool and round each share to two decimals. For example, a pool of
                // 10 with 3 winners gives 3.33 each.
                var share = Math.Round(rolloverPool / topWinners.Count, 2);

                foreach (var w in topWinners)
                {
                    jackpots.Add(new Jackpot
                    {
                        SpieltagNr = matchday,
                        Mitspieler = w.Name,
                        Geld = share,
                        Punkte = w.Points
                    });
                }

                rolloverPool = jackpotPerSpieltag;
            }

            // Rows are inserted only when at least one matchday was won. A pool still left after
            // matchday 34 is not stored anywhere.
            if (jackpots.Count > 0)
            {
                await _db.Jackpots.AddRangeAsync(jackpots, ct);
                await _db.SaveChangesAsync(ct);
            }
        }

        /// <summary>
        /// Berechnet den Tagesjackpot je Spieltag 1–34.
        /// Gewinner ist der alleinige Spieltagsbeste, sofern er unter der Punktegrenze bleibt;
        /// andernfalls wird der Betrag auf den nächsten Spieltag vorgetragen.
        /// </summary>
        public async Task SmallJackpotAsync(CancellationToken ct = default)
        {
            var start = await _db.Starts
                .AsNoTracking()
                .FirstOrDefaultAsync(ct);

            // The result is assigned to an int, so the division truncates: a daily jackpot of 100
            // gives 2 per matchday.
            int jackpotPerSpieltag = (start?.Tagesjackpot / 34) ?? 0;
            int limit = start?.Jackpotgrenze ?? 0;
            // A limit of 0 is treated as 99, so the winner must score at most 98 points.
            if (limit == 0)
            {
                limit = 99;
            }
            int rolloverPool = jackpotPerSpieltag;

            // As in the big jackpot, old rows are removed before the amount is checked.
            await _db.Tagesjackpots.ExecuteDeleteAsync(ct);

            if (jackpotPerSpieltag <= 0)
            {
                return;
            }

            var jackpots = new List<Tagesjackpot>();
            // Subtracting 1 before dividing shifts the blocks by one. Game numbers 11 to 20 form
            // matchday 1, 21 to 30 form matchday 2, and 341 to 349 form matchday 34.
            var rows = await (from tip in _db.Tips
                              join m in _db.Mitspielers on tip.MitspielerNr equals m.MitspielerNr
                              where tip.SpielNr >= 11 && tip.SpielNr <= 349
                              group tip by new { Matchday = ((tip.SpielNr ?? 0) - 1) / 10, m.Mitspielername } into g
                              select new
                              {
                                  Matchday = g.Key.Matchday,
                                  Name = g.Key.Mitspielername,
                                  Points = g.Sum(t => t.Punkte ?? 0)
                              })
                .ToListAsync(ct);

            var byMatchday = rows.GroupBy(g => g.Matchday).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Points).ToList());

            for (int matchday = 1; matchday <= 34; matchday++)
            {
                ct.ThrowIfCancellationRequested();

                if (!byMatchday.TryGetValue(matchday, out var standings))
                {
                    standings = [];
                }

                // With no tips on a matchday, that day's share is added to the pool.
                if (!standings.Any())
                {
                    rolloverPool += jackpotPerSpieltag;
                    continue;
                }

                var leader = standings[0];
                var leaderPoints = leader.Points;
                // A lone player is compared against 0, so a single player with 0 points does not
                // win.
                var secondPoints = standings.Count > 1 ? standings[1].Points : 0;

                // The leader must be alone at the top and stay below the limit. With a limit of
                // 99, a leader on 15 ahead of a second on 12 wins. Scores of 15 and 15, or a
                // single player on 99, roll the pool over.
                if (leaderPoints > secondPoints && leaderPoints < limit)
                {
                    jackpots.Add(new Tagesjackpot
                    {
                        SpieltagNr = matchday,
                        Mitspieler = leader.Name,
                        Tjgeld = rolloverPool,
                        Punkte = leader.Points
                    });

                    // A win pays out the whole accumulated pool and resets it to one share.
                    rolloverPool = jackpotPerSpieltag;
                }
                else
                {
                    rolloverPool += jackpotPerSpieltag;
                }
            }

            if (jackpots.Count > 0)
            {
                await _db.Tagesjackpots.AddRangeAsync(jackpots, ct);
                await _db.SaveChangesAsync(ct);
            }
        }

        public Task MatchDayAsync(int matchDay, Dictionary<string, string> resultList, CancellationToken ct = default)
        {
            throw new NotImplementedException();
        }

        public Task PointsForAllPlayersAsync(int matchDay, IEnumerable<Player> players, CancellationToken ct = default)
        {
            throw new NotImplementedException();
        }

        public Task PointsForPlayerAsync(int matchDay, int playerId, Dictionary<string, string> tippList, CancellationToken ct = default)
        {
            throw new NotImplementedException();
        }

        public async Task PrizeMoneyAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // Fresh settings read. A missing prize column becomes 0, and that place then gets no
            // paid prize.
            var settings = await _db.Starts.FirstOrDefaultAsync(ct);
            var prize1 = settings?._1platz ?? 0;
            var prize2 = settings?._2platz ?? 0;
            var prize3 = settings?._3platz ?? 0;
            var prize4 = settings?._4platz ?? 0;
            var prize5 = settings?._5platz ?? 0;
            var rankingSettings = new PointsSettings
            {
                DirectHit = settings?.PktGenau ?? 5,
                OneGoalAside = settings?.PktDaneben ?? 3,
                GoalDiff = settings?.PktDifferenz ?? 2,
                GoalSum = settings?.PktGesamtzahl ?? 2,
                GoalsHomeOrAway = settings?.PktHoAtore ?? 2,
                Trend = settings?.PktTendenz ?? 1
            };
            // Built from this read rather than taken from the shared Calculator, so hit types use
            // the point values stored now.
            var rankingCalculator = new PointsCalculator(rankingSettings);
            // The point values whose hit counts break ties, in the order PointsSettings returns
            // them.
            var tieBreakPointValues = rankingSettings.GetTieBreakPointValues();

            // Only tips with both goal counts, on games whose result has both goal counts, feed
            // the hit statistics. The point sums used for ranking come from the separate query
            // further down.
            var playedTips = await (from tip in _db.Tips.AsNoTracking()
                                    join match in _db.Spiels.AsNoTracking() on tip.SpielNr equals match.SpielNr
                                    where tip.Heimtore != null && tip.Auswärtstore != null
                                          && match.Heimtore != null && match.Auswärtstore != null
                                    select new
                                    {
                                        PlayerId = tip.MitspielerNr,
                                        tip.Punkte,
                                        TipHome = tip.Heimtore!.Value,
                                        TipAway = tip.Auswärtstore!.Value,
                                        MatchHome = match.Heimtore!.Value,
                                        MatchAway = match.Auswärtstore!.Value
                                    })
                .ToListAsync(ct);

            // Tips without a player number are skipped. Each player's stats count the hit types
            // found in that player's played tips.
            var statsByPlayer = playedTips
                .Where(x => x.PlayerId != null)
                .GroupBy(x => x.PlayerId!.Value)
                .ToDictionary(group => group.Key, group =>
                {
                    var stats = new PlayerRankingStats();

                    foreach (var tip in group)
                    {
                        // Only the home points are needed, and null home points are passed on as
                        // their default value.
                        var (matchHomePoints, _) = MatchPoints.Calculate(tip.MatchHome, tip.MatchAway);
                        var hitType = rankingCalculator.DetermineHitType(
                            tip.MatchHome,
                            tip.MatchAway,
                            tip.TipHome,
                            tip.TipAway,
                            matchHomePoints.GetValueOrDefault());

                        // A tip for which no hit type is returned adds nothing to the stats.
                        if (hitType.HasValue)
                        {
                            stats.AddHit(hitType.Value, rankingSettings.GetPoints(hitType.Value));
                        }
                    }

                    return stats;
                });

            // The ?? 0 lets players without tips or Zusatztipps sum to 0 instead of null.
            var players = await _db.Mitspielers
                .Select(m => new
                {
                    Id = m.MitspielerNr,
                    Name = m.Mitspielername ?? string.Empty,
                    TipPoints = _db.Tips
                                    .Where(t => t.MitspielerNr == m.MitspielerNr)
                                    .Sum(t => t.Punkte) ?? 0,
                    ExtraPoints = _db.Zusatztipps
                                      .Where(z => z.Mitspieler == m.MitspielerNr)
                                      .Sum(z => z.Punkte) ?? 0
                })
                .ToListAsync(ct);

            var rankingRows = players
                .Select(player =>
                {
                    // A null player number is looked up as int.MinValue. When no entry is found,
                    // stats stays null and the player gets empty stats, so all hit counts are
                    // zero.
                    statsByPlayer.TryGetValue(player.Id ?? int.MinValue, out var stats);

                    return new PrizeRankingRow
                    {
                        Name = player.Name,
                        TipPoints = player.TipPoints,
                        TotalPoints = player.TipPoints + player.ExtraPoints,
                        RankingStats = stats ?? new PlayerRankingStats()
                    };
                })
                .OrderBy(x => x, Comparer<PrizeRankingRow>.Create((left, right) =>
                {
                    // Sorting uses total points descending, then tip points descending, then hit
                    // counts, and finally the name ignoring case.
                    var comparison = right.TotalPoints.CompareTo(left.TotalPoints);
                    if (comparison != 0)
                        return comparison;

                    comparison = right.TipPoints.CompareTo(left.TipPoints);
                    if (comparison != 0)
                        return comparison;

                    // Hit counts are compared value by value in tieBreakPointValues order. For
                    // example, two players on 80 total and 70 tip points are split by who has more
                    // hits worth the first value.
                    foreach (var pointValue in tieBreakPointValues)
                    {
                        comparison = right.RankingStats.GetHitCountByPoints(pointValue)
                            .CompareTo(left.RankingStats.GetHitCountByPoints(pointValue));

                        if (comparison != 0)
                            return comparison;
                    }

                    return StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name);
                }))
                .ToList();

            // Old prize rows are deleted directly in the database before the new list is built and
            // inserted.
            await _db.Preisgelds.ExecuteDeleteAsync(ct);

            var prizes = new List<Preisgeld>();
            var position = 1;

            // Position counts every ranked player, so players level on every key are still
            // separated by name order.
            foreach (var player in rankingRows)
            {
                ct.ThrowIfCancellationRequested();

                // Places 1 to 5 receive their configured amount only when that amount is above 0.
                if (position == 1 && prize1 > 0)
                {
                    prizes.Add(new Preisgeld { Mitspieler = player.Name, Geld = prize1 });
                }
                else if (position == 2 && prize2 > 0)
                {
                    prizes.Add(new Preisgeld { Mitspieler = player.Name, Geld = prize2 });
                }
                else if (position == 3 && prize3 > 0)
                {
                    prizes.Add(new Preisgeld { Mitspieler = player.Name, Geld = prize3 });
                }
                else if (position == 4 && prize4 > 0)
                {
                    prizes.Add(new Preisgeld { Mitspieler = player.Name, Geld = prize4 });
                }
                else if (position == 5 && prize5 > 0)
                {
                    prizes.Add(new Preisgeld { Mitspieler = player.Name, Geld = prize5 });
                }
                else
                {
                    // Every other player still gets a row, with both name and amount null, so the
                    // table ends up with one row per player.
                    prizes.Add(new Preisgeld { Mitspieler = null, Geld = null });
                }

                position++;
            }

            if (prizes.Count > 0)
            {
                await _db.Preisgelds.AddRangeAsync(prizes, ct);
                await _db.SaveChangesAsync(ct);
            }
        }

        /// <summary>
        /// Berechnet die Zusatztipps für alle Mitspieler neu und schreibt die Punkte zurück in die Datenbank.
        /// Pokalpunkte werden immer gesetzt (auch wenn sie 0 sind).
        /// </summary>
        public async Task SpecialTippsAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // Loaded without AsNoTracking, so the point changes made in the loop are written by
            // the single SaveChangesAsync at the end.
            var zusatzList = await _db.Zusatztipps.ToListAsync(ct);
            if (!zusatzList.Any())
            {
                return;
            }

            // The order of this list is taken as the current overall table, with its first entry
            // as place 1.
            var mannschaften = await _teamRepository.GetTeamsOverallAsync();
            var orderedMannschaften = mannschaften
                .Select(t => t.Mannschaftsname ?? string.Empty)
                .ToList();

            // Compares trimmed names, ignoring case under the current culture. An unset position
            // is null and never matches a team name.
            static bool IsCorrect(int index, string?[] positions, string mannschaft) =>
                string.Equals(mannschaft.Trim(), positions[index]?.Trim(), StringComparison.CurrentCultureIgnoreCase);

            foreach (var zusatztipp in zusatzList)
            {
                ct.ThrowIfCancellationRequested();

                // Only tipped places 1 to 5 and 16 to 18 are filled. Indexes 5 to 14 stay null and
                // are never read.
                var positions = new string?[18];

                positions[0] = zusatztipp._1 ?? string.Empty;
                positions[1] = zusatztipp._2 ?? string.Empty;
                positions[2] = zusatztipp._3 ?? string.Empty;
                positions[3] = zusatztipp._4 ?? string.Empty;
                positions[4] = zusatztipp._5 ?? string.Empty;

                positions[15] = zusatztipp._16 ?? string.Empty;
                positions[16] = zusatztipp._17 ?? string.Empty;
                positions[17] = zusatztipp._18 ?? string.Empty;

                var punkte = 0;
                // The table place of the current team, counting from 1.
                var index = 1;

                foreach (var mannschaft in orderedMannschaften)
                {
                    // A blank team name still takes up a place, so the teams after it keep their
                    // positions.
                    if (string.IsNullOrWhiteSpace(mannschaft))
                    {
                        index++;
                        continue;
                    }

                    // The team in place 1 must match the tipped champion to earn 6 points. Punkte
                    // is still 0 at this point, so the assignment works the same as adding.
                    if (index == 1)
                    {
                        if (IsCorrect(0, positions, mannschaft))
                        {
                            punkte = 6;
                        }
                    }
                    else if (index >= 2 && index <= 5)
                    {
                        // A team in places 2 to 5 scores 2 if it appears anywhere among tipped
                        // places 2 to 5, so the order within the group does not matter.
                        if (IsCorrect(1, positions, mannschaft) || IsCorrect(2, positions, mannschaft) ||
                            IsCorrect(3, positions, mannschaft) || IsCorrect(4, positions, mannschaft))
                        {
                            punkte += 2;
                        }
                    }
                    else if (index >= 16 && index <= 18)
                    {
                        // The same group rule applies to places 16 to 18 against tipped places 16
                        // to 18.
                        if (IsCorrect(15, positions, mannschaft) || IsCorrect(16, positions, mannschaft) ||
                            IsCorrect(17, positions, mannschaft))
                        {
                            punkte += 2;
                        }
                    }

                    index++;
                }

                // Cup points are stored on their own and also added to the total. For example, a
                // correct champion, two of places 2 to 5, one of 16 to 18 and cup round
                // "Halbfinale" give 6 + 4 + 2 + 8 = 20.
                zusatztipp.Pokalpunkte = GetPokalrundenpunkte(zusatztipp.Pokalrunde);
                punkte += zusatztipp.Pokalpunkte ?? 0;
                zusatztipp.Punkte = punkte;
            }
            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Berechnet die Zusatztipps für genau einen Mitspieler.
        /// Verwendet die gleiche Logik wie die Massenberechnung.
        /// </summary>
        public async Task SpecialTippsAsync(string mitspieler, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // Blank or non-numeric input returns without any change.
            if (string.IsNullOrWhiteSpace(mitspieler))
            {
                return;
            }

            if (!int.TryParse(mitspieler, out var playerId))
            {
                return;
            }

            var mannschaften = await _teamRepository.GetTeamsOverallAsync();
            var orderedMannschaften = mannschaften
                .Select(t => t.Mannschaftsname ?? string.Empty)
                .ToList();

            // Looks up the record by primary key using the parsed number. If no record is found,
            // nothing is saved.
            var zusatztipp = await _db.Zusatztipps.FindAsync(new object[] { playerId }, ct);
            if (zusatztipp is null)
            {
                return;
            }

            // The scoring from here down repeats the bulk overload step by step, so a rule change
            // has to be made in both places.
            var positions = new string?[18];

            positions[0] = zusatztipp._1 ?? string.Empty;
            positions[1] = zusatztipp._2 ?? string.Empty;
            positions[2] = zusatztipp._3 ?? string.Empty;
            positions[3] = zusatztipp._4 ?? string.Empty;
            positions[4] = zusatztipp._5 ?? string.Empty;

            positions[15] = zusatztipp._16 ?? string.Empty;
            positions[16] = zusatztipp._17 ?? string.Empty;
            positions[17] = zusatztipp._18 ?? string.Empty;

            static bool IsCorrect(int index, string?[] positions, string mannschaft) =>
                string.Equals(mannschaft.Trim(), positions[index]?.Trim(), StringComparison.CurrentCultureIgnoreCase);

            var punkte = 0;
            var index = 1;

            foreach (var mannschaft in orderedMannschaften)
            {
                if (string.IsNullOrWhiteSpace(mannschaft))
                {
                    index++;
                    continue;
                }

                if (index == 1)
                {
                    if (IsCorrect(0, positions, mannschaft))
                    {
                        punkte = 6;
                    }
                }
                else if (index >= 2 && index <= 5)
                {
                    if (IsCorrect(1, positions, mannschaft) || IsCorrect(2, positions, mannschaft) ||
                        IsCorrect(3, positions, mannschaft) || IsCorrect(4, positions, mannschaft))
                    {
                        punkte += 2;
                    }
                }
                else if (index >= 16 && index <= 18)
                {
                    if (IsCorrect(15, positions, mannschaft) || IsCorrect(16, positions, mannschaft) ||
                        IsCorrect(17, positions, mannschaft))
                    {
                        punkte += 2;
                    }
                }

                index++;
            }

            zusatztipp.Pokalpunkte = GetPokalrundenpunkte(zusatztipp.Pokalrunde);
            punkte += zusatztipp.Pokalpunkte ?? 0;
            zusatztipp.Punkte = punkte;

            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Punktevergabe für die Pokalrundenzuordnung:
        /// 1. Runde=2, Achtelfinale=4, Viertelfinale=6, Halbfinale=8, Finale=10, Pokalsieger=12.
        /// Bei Unbekanntem/Null wird 0 zurückgegeben.
        /// </summary>
        private static int GetPokalrundenpunkte(string? runde)
        {
            // Matching is exact after trimming and case-sensitive, so "finale" gives 0.
            return runde?.Trim() switch
            {
                "1. Runde" => 2,
                "Achtelfinale" => 4,
                "Viertelfinale" => 6,
                "Halbfinale" => 8,
                "Finale" => 10,
                "Pokalsieger" => 12,
                _ => 0
            };
        }

        /// <summary>
        /// One ranking entry per player. TipPoints covers tips only, TotalPoints adds the
        /// Zusatztipps points, and RankingStats holds the hit counts used for tie-breaks.
        /// </summary>
        private sealed class PrizeRankingRow
        {
            public string Name { get; init; } = string.Empty;
            public int TipPoints { get; init; }
            public int TotalPoints { get; init; }
            public PlayerRankingStats RankingStats { get; init; } = new();
        }
    }
}
