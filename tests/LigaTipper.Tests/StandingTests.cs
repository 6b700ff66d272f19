/*
 * Tests the tip, extra-tip and winnings queries behind the standings page, and the order of the
 * prize table. Every figure comes from tips stored before the results, so the recalculation in
 * EnterResultsAsync scores them and writes the prize rows.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace LigaTipper.Tests;

/// <summary>The standings page: matchday and total points with extras and tie-breaks, and the prize ranking behind the winnings.</summary>
public class StandingTests
{
    [Fact]
    public async Task Standings_MatchdayAndTotalPoints_HitCounts_ExtraPoints_AndWinnings()
    {
        using var app = await TestApp.CreateAsync();
        await app.AddPlayerAsync(1, "Anna");
        await app.AddPlayerAsync(2, "Ben");
        await app.SqlAsync("UPDATE Start SET [1Platz] = {0}, [2Platz] = {1}", 50, 30);
        var extraTips = app.Get<IExtraTipRepository>();
        await extraTips.SaveAsync(new ExtraTip { PlayerId = 1, CupRound = "Finale" });
        await extraTips.SaveAsync(new ExtraTip { PlayerId = 2, CupRound = "1. Runde" });
        await app.StoreTipsAsync((11, 1, 2, 1), (12, 1, 0, 0), (21, 1, 1, 3), (11, 2, 1, 0), (12, 2, 2, 2), (21, 2, 0, 1));
        await app.EnterResultsAsync(1, (2, 1), (1, 1));
        await app.EnterResultsAsync(2, (0, 2));

        var tips = app.Get<ITipRepository>();
        var annaDay1 = (await tips.GetTipsForPlayerAsync(1, 1)).OrderBy(t => t.MatchId).ToList();
        Assert.Equal(Enumerable.Range(11, 9), annaDay1.Select(t => t.MatchId));
        // All nine matches of day 1 are listed; match 13 has no result, so its points are null.
        Assert.Equal(new int?[] { 5, 3, null }, annaDay1.Take(3).Select(t => t.Points));
        Assert.Equal(((int?)0, (int?)1, (int?)3), Assert.Single(await tips.GetTipsForPlayerAsync(2, 2), t => t.MatchId == 21) is var b ? (b.HomeGoals, b.AwayGoals, b.Points) : default);
        // Player 1 scores 5, 3, and 2 for 1:3 against 0:2; player 2 scores 2, 3 and 3. That gives
        // 10 and 8, with no extra points included.
        Assert.Equal((10, 8), (await tips.GetTotalPointsForPlayerAsync(1), await tips.GetTotalPointsForPlayerAsync(2)));

        var ben = await tips.GetRankingStatsForPlayerAsync(2);
        Assert.Equal((0, 2, 1), (ben.DirectHits, ben.OneGoalAsideHits, ben.GoalDiffHits));
        // Player 2's 3, 3 and 2 give counts of 0, 2, 1 and 0 under 5, 3, 2 and 1.
        Assert.Equal(new[] { 0, 2, 1, 0 }, new[] { 5, 3, 2, 1 }.Select(ben.GetHitCountByPoints));
        // Only cup rounds were saved: the final scores 10 and the first round scores 2.
        Assert.Equal(new Dictionary<int, int> { [1] = 10, [2] = 2 }, await extraTips.GetAllPunkteAsync());
        // With extras the totals are 20 and 10, so player 1 takes the 50.
        Assert.Equal(new[] { ("Anna", 50), ("Ben", 30) }, (await app.Get<IWinningsRepository>().GetAllAsync()).Select(w => (w.Mitspieler!, w.Geld)).OrderBy(w => w.Item1));
    }

    [Fact]
    public async Task PrizeRanking_TotalThenTipPointsThenHitsByValueThenName_AndOnlyPlacesWithMoneyPay()
    {
        using var app = await TestApp.CreateAsync();
        foreach (var (id, name) in new[] { (1, "Dora"), (2, "Anna"), (3, "Cara"), (4, "Ben"), (5, "Emil") })
            await app.AddPlayerAsync(id, name);
        await app.SqlAsync("UPDATE Start SET [1Platz] = {0}, [2Platz] = {1}, [3Platz] = {2}, [4Platz] = {3}, [5Platz] = {4}", 50, 30, 0, 20, 0);
        await app.Get<IExtraTipRepository>().SaveAsync(new ExtraTip { PlayerId = 2, CupRound = "1. Runde" });
        // Results 2:1, 1:1, 3:0, 0:2. All but Emil have 10 in total: Dora 5+5, Cara and Ben 3+3+2+2,
        // Anna 5+3 and 2 extra. Emil has 1.
        await app.StoreTipsAsync(
            (11, 1, 2, 1), (12, 1, 1, 1), (13, 1, 0, 1),
            (11, 2, 2, 1), (12, 2, 0, 0), (13, 2, 0, 1),
            (11, 3, 2, 0), (12, 3, 0, 0), (13, 3, 4, 1), (14, 3, 1, 3),
            (11, 4, 2, 0), (12, 4, 0, 0), (13, 4, 4, 1), (14, 4, 1, 3),
            (11, 5, 4, 0));

        await app.EnterResultsAsync(1, (2, 1), (1, 1), (3, 0), (0, 2));

        var prizes = await app.Db.Preisgelds.AsNoTracking().OrderBy(p => p.Id).Select(p => new { p.Mitspieler, p.Geld }).ToListAsync();
        // Four players tie on 10. Player 2 has only 8 tip points and falls behind them. Of the
        // three with 10 tip points, player 1 has two 5-point hits and leads, while players 4 and 3
        // tie on every hit count, so their names order them. Places 3 and 5 carry 0, so their rows
        // hold a null player and null money.
        Assert.Equal(new (string?, int?)[] { ("Dora", 50), ("Ben", 30), (null, null), ("Anna", 20), (null, null) }, prizes.Select(p => (p.Mitspieler, p.Geld)));
    }
}
