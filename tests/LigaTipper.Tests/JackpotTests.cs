using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using Xunit;

namespace LigaTipper.Tests;

/// <summary>The jackpot page: the winners of both jackpots and their sums.</summary>
public class JackpotTests
{
    private static (int, string, double, int)[] Rows(List<JackpotRow> rows) =>
        rows.OrderBy(r => r.SpieltagNr).ThenBy(r => r.Mitspieler).Select(r => (r.SpieltagNr, r.Mitspieler, r.Geld, r.Punkte)).ToArray();

    [Fact]
    public async Task JackpotPage_ListsAndSums_AfterSeveralMatchdays()
    {
        using var app = await TestApp.CreateAsync();
        await app.AddPlayerAsync(1, "Anna");
        await app.AddPlayerAsync(2, "Ben");
        await app.SqlAsync("UPDATE Start SET Jackpot = {0}, Tagesjackpot = {1}", 340, 68);
        await app.EnterResultsAsync(1, (2, 1));
        await app.EnterResultsAsync(3, (1, 0));
        await app.EnterResultsAsync(4, (0, 2));

        await app.EnterTipsAsync(1, 1, (2, 1));
        await app.EnterTipsAsync(2, 1, (1, 0));
        await app.EnterTipsAsync(1, 3, (1, 0));
        await app.EnterTipsAsync(2, 3, (1, 0));
        await app.EnterTipsAsync(1, 4, (1, 0));
        await app.EnterTipsAsync(2, 4, (0, 2));

        // 10 a matchday: matchday 2 has no tips and carries over, so the tie on matchday 3 shares 20.
        var jackpots = app.Get<IJackpotRepository>();
        Assert.Equal(new[] { (1, "Anna", 10d, 5), (3, "Anna", 10d, 5), (3, "Ben", 10d, 5), (4, "Ben", 10d, 5) }, Rows(await jackpots.GetBigJackpotAsync()));
        Assert.Equal(40d, await jackpots.GetBigJackpotSumAsync());
        // 2 a matchday: matchday 2 has no tips and the tie on matchday 3 carries over too.
        Assert.Equal(new[] { (1, "Anna", 2d, 5), (4, "Ben", 6d, 5) }, Rows(await jackpots.GetSmallJackpotAsync()));
        Assert.Equal(8d, await jackpots.GetSmallJackpotSumAsync());
    }

    [Fact]
    public async Task Jackpots_Limit_Rollover_AndRoundedSplit()
    {
        using var app = await TestApp.CreateAsync();
        await app.SqlAsync("UPDATE Start SET Jackpot = {0}, Tagesjackpot = {1}, Jackpotgrenze = {2}", 340, 68, 6);
        var points = new[] { new[] { 6, 4, 0 }, new[] { 5, 5, 2 }, new[] { 7, 7, 7 }, new[] { 1, 0, 0 } };
        for (var player = 1; player <= 3; player++)
        {
            await app.AddPlayerAsync(player, new[] { "Anna", "Ben", "Cara" }[player - 1]);
            for (var matchday = 1; matchday <= 4; matchday++)
                await app.SqlAsync("INSERT INTO Tip (SpielNr, MitspielerNr, Punkte) VALUES ({0}, {1}, {2})", matchday * 10 + 1, player, points[matchday - 1][player - 1]);
        }

        var calculate = app.Get<ICalculateService>();
        await calculate.BigJackpotAsync();
        await calculate.SmallJackpotAsync();

        // Big: at least the limit wins; nobody reaches it on matchday 2, so three share 20 on matchday 3.
        var jackpots = app.Get<IJackpotRepository>();
        Assert.Equal(new[] { (1, "Anna", 10d, 6), (3, "Anna", 6.67, 7), (3, "Ben", 6.67, 7), (3, "Cara", 6.67, 7) }, Rows(await jackpots.GetBigJackpotAsync()));
        // Daily: only a sole leader below the limit wins, so matchdays 1 to 3 carry over to matchday 4.
        Assert.Equal(new[] { (4, "Anna", 8d, 1) }, Rows(await jackpots.GetSmallJackpotAsync()));
    }
}
