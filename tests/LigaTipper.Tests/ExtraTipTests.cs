/*
 * Tests the season tips stored through IExtraTipRepository: SpecialTippsAsync scores them against
 * the table built from entered results, and EnsureSchemaAsync brings a table without the cup round
 * column up to date. Here Halbfinale scores 8 cup points, 1. Runde scores 2, and stored cup points
 * of 6 map back to Viertelfinale.
 */
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using Xunit;

namespace LigaTipper.Tests;

/// <summary>The season tips page: store, score against the league table and list the season tips.</summary>
public class ExtraTipTests
{
    [Fact]
    public async Task SeasonTips_SavedScoredAndListed()
    {
        using var app = await TestApp.CreateAsync();
        // Table: 1 FC Bayern München, 2 Borussia Dortmund, 3 RB Leipzig, 4 Bayer 04 Leverkusen, 5 VfB Stuttgart,
        // 16 FC St. Pauli, 17 Hamburger SV, 18 1. FC Köln.
        await app.EnterResultsAsync(1, (5, 0), (0, 4), (3, 0), (0, 2), (1, 0));
        var repository = app.Get<IExtraTipRepository>();
        await repository.SaveAsync(new ExtraTip
        {
            PlayerId = 1, Champion = "FC Bayern München", Place2 = "RB Leipzig", Place3 = "Borussia Dortmund", Place4 = "VfB Stuttgart", Place5 = "SC Freiburg",
            Relegated1 = "1. FC Köln", Relegated2 = "Hamburger SV", Relegated3 = "1. FC Union Berlin", CupWinner = "FC Bayern München", CupRound = "Halbfinale"
        });
        await repository.SaveAsync(new ExtraTip
        {
            PlayerId = 2, Champion = "Borussia Dortmund", Place2 = "FC Bayern München", Place3 = " bayer 04 leverkusen ",
            Relegated1 = "FC St. Pauli", Relegated2 = "1. FC Heidenheim", CupRound = "1. Runde"
        });
        var calculate = app.Get<ICalculateService>();

        // With the argument "2", player 1 stays at 0 and player 2 gets 6; the call without an
        // argument then scores both.
        await calculate.SpecialTippsAsync("2");
        Assert.Equal(new Dictionary<int, int> { [1] = 0, [2] = 6 }, await repository.GetAllPunkteAsync());

        await calculate.SpecialTippsAsync();
        var tips = (await repository.GetAllAsync()).OrderBy(t => t.PlayerId).ToList();
        // Player 1's 24 include 8 for the semi-final and player 2's 6 include 2 for the first
        // round; a place left out, such as player 2's fourth, stays null.
        Assert.Equal(new[] { (1, 8, 24, "Halbfinale", "VfB Stuttgart"), (2, 2, 6, "1. Runde", (string?)null) },
            tips.Select(t => (t.PlayerId, t.CupPoints, t.TotalPoints, t.CupRound!, t.Place4)));
    }

    [Fact]
    public async Task EnsureSchema_AddsTheCupRoundToAnOldTable_AndFillsItFromTheCupPoints()
    {
        using var app = await TestApp.CreateAsync();
        await app.SqlAsync("DROP TABLE Zusatztipps");
        // Rebuilds the table in the layout that has no cup round column.
        await app.SqlAsync("CREATE TABLE \"Zusatztipps\" (\"Mitspieler\" INTEGER PRIMARY KEY, \"1\" TEXT, \"2\" TEXT, \"3\" TEXT, \"4\" TEXT, \"5\" TEXT, \"16\" TEXT, \"17\" TEXT, \"18\" TEXT, \"Pokal\" TEXT, \"Punkte\" INTEGER, \"Pokalpunkte\" INTEGER)");
        foreach (var (player, cupPoints) in new[] { (1, 6), (2, 0), (3, 5) })
            await app.SqlAsync("INSERT INTO Zusatztipps (Mitspieler, \"1\", Pokalpunkte) VALUES ({0}, {1}, {2})", player, "FC Bayern München", cupPoints);

        var repository = app.Get<IExtraTipRepository>();
        await repository.EnsureSchemaAsync();
        // A second call must neither fail nor change the rows.
        await repository.EnsureSchemaAsync();

        var tips = (await repository.GetAllAsync()).OrderBy(t => t.PlayerId).ToList();
        // The round is filled from the cup points: 6 gives Viertelfinale and 0 gives keine, while
        // 5 matches no round and stays null.
        Assert.Equal(new[] { (1, "Viertelfinale"), (2, "keine"), (3, (string?)null) }, tips.Select(t => (t.PlayerId, t.CupRound)));
        Assert.All(tips, t => Assert.Equal("FC Bayern München", t.Champion));
    }
}
