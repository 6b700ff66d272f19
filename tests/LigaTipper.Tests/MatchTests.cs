/*
 * Tests ITeamRepository's overall, home and away tables and IMatchRepository's matchday queries
 * after results are entered through TestApp. Row turns a team into one string of name, points,
 * goals, goal difference and wins-draws-losses, so a whole row compares in one assertion.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using Xunit;

namespace LigaTipper.Tests;

/// <summary>The league table page and the matchday lists of the tip page and the entry windows.</summary>
public class MatchTests
{
    /// <summary>
    /// In away rows Auswärtstore holds the team's own goals, so away mode swaps the pair and takes
    /// APunkte; the away side of match 21, beaten 2:1, reads 1:2.
    /// </summary>
    private static string Row(TeamStatistic t, bool away = false) =>
        $"{t.Mannschaftsname} {(away ? t.APunkte : t.Punkte)} {(away ? t.Auswärtstore : t.Heimtore)}:{(away ? t.Heimtore : t.Auswärtstore)} {t.Diff} {t.Sieg}-{t.Unent}-{t.Verloren}";

    [Fact]
    public async Task LeagueTable_OverallHomeAndAway_AfterResults()
    {
        using var app = await TestApp.CreateAsync();
        // 11 FC Bayern München - 1. FC Köln, 12 Hamburger SV - Borussia Dortmund, 21 Hamburger SV - FC Bayern München
        await app.EnterResultsAsync(1, (3, 0), (1, 1));
        await app.EnterResultsAsync(2, (2, 1));
        var teams = app.Get<ITeamRepository>();

        var overall = await teams.GetTeamsOverallAsync();
        // All 18 teams are listed, including those without a match.
        Assert.Equal(18, overall.Count);
        Assert.Equal(new[] { "Hamburger SV 4 3:2 1 1-1-0", "FC Bayern München 3 4:2 2 1-0-1", "Borussia Dortmund 1 1:1 0 0-1-0" },
            overall.Take(3).Select(t => Row(t)));
        // The 0:3 loss in match 11 puts its away side last, below the teams that have not played.
        Assert.Equal("1. FC Köln 0 0:3 -3 0-0-1", Row(overall[^1]));

        var home = await teams.GetTeamsHomeAsync();
        Assert.Equal(new[] { "Hamburger SV 4 3:2 1 1-1-0", "FC Bayern München 3 3:0 3 1-0-0" }, home.Take(2).Select(t => Row(t)));
        Assert.Equal(new int?[] { 4, 3 }, home.Take(2).Select(t => t.HPunkte));

        var away = await teams.GetTeamsAwayAsync();
        Assert.Equal("Borussia Dortmund 1 1:1 0 0-1-0", Row(away[0], away: true));
        Assert.Equal(new[] { "FC Bayern München 0 1:2 -1 0-0-1", "1. FC Köln 0 0:3 -3 0-0-1" }, away.TakeLast(2).Select(t => Row(t, away: true)));
    }

    [Fact]
    public async Task MatchdayLists_MatchesOfADay_AllDaysNewestFirst_AndTheCurrentDay()
    {
        using var app = await TestApp.CreateAsync();
        var matches = app.Get<IMatchRepository>();
        Assert.Null(await matches.GetCurrentMatchdayAsync());

        await app.EnterResultsAsync(2, (2, 1));
        await app.EnterResultsAsync(1, (0, 0));

        // Day 2 stays current after day 1 is entered later, so the current day is not simply the
        // last one saved.
        Assert.Equal(2, await matches.GetCurrentMatchdayAsync());
        var day = (await matches.GetMatchdayByIdAsync(2)).OrderBy(m => m.MatchId).ToList();
        Assert.Equal(Enumerable.Range(21, 9).Select(i => (int?)i), day.Select(m => m.MatchId));
        Assert.Equal((2, "Hamburger SV", "FC Bayern München", 2, 1, 3, 0), (day[0].MatchdayId, day[0].HomeTeam, day[0].AwayTeam, day[0].HomeGoals, day[0].AwayGoals, day[0].HomePoints, day[0].AwayPoints));
        // Match 22 has no result, so its goals and points stay null.
        Assert.Equal(("FC St. Pauli", (int?)null, (int?)null), (day[1].HomeTeam, day[1].HomeGoals, day[1].HomePoints));

        var days = await matches.GetAvailableMatchdaysAsync();
        Assert.Equal(Enumerable.Range(1, 34).Reverse(), days.Select(d => d.Matchday));
        // DateText holds each day's date as day, month and year.
        Assert.Equal(("01.05.2027", "29.08.2026"), (days[0].DateText, days[^1].DateText));
    }
}
