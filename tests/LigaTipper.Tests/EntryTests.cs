/*
 * Checks that saving results or tips runs the whole recalculation, and that every path ends in the
 * state AssertCalculatedAsync checks: tip points, jackpot payouts, prize rows and all-time totals.
 * Each test gets its own database from TestApp. The last test adds an EF Core command interceptor
 * that cancels the recalculation right after it deletes tip rows.
 */
using System.Data.Common;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LigaTipper.Tests;

/// <summary>The two entry windows' saves: store, then recalculate points, jackpots, season tips and prizes.</summary>
public class EntryTests
{
    private static async Task<TestApp> CreateLeagueAsync()
    {
        var app = await TestApp.CreateAsync();
        await app.AddPlayerAsync(1, "Anna");
        await app.AddPlayerAsync(2, "Ben");
        await app.SqlAsync("UPDATE Start SET Jackpot = 3400, Tagesjackpot = 340, [1Platz] = 50, [2Platz] = 30");
        return app;
    }

    private static async Task<List<(int? Match, int? Player, int? Points)>> TipPointsAsync(TestApp app) =>
        (await app.Db.Tips.AsNoTracking().Where(t => t.Punkte != null).OrderBy(t => t.MitspielerNr).ThenBy(t => t.SpielNr).ToListAsync())
            .Select(t => (t.SpielNr, t.MitspielerNr, t.Punkte)).ToList();

    private static async Task AssertCalculatedAsync(TestApp app)
    {
        // The results are 2:1 and 0:0. Player 1 tipped 2:1 and 1:1 for 5 and 3. Player 2 tipped
        // 1:0, the right goal difference, for 2, and 2:1, a wrong trend, for 0.
        Assert.Equal(new (int?, int?, int?)[] { (11, 1, 5), (12, 1, 3), (11, 2, 2), (12, 2, 0) }, await TipPointsAsync(app));
        // Eighteen rows are the nine matches of matchday 1 for each of two players, so the
        // recalculation stores a row for every match, not only for the four tipped.
        Assert.Equal(18, await app.Db.Tips.CountAsync());
        var jackpots = await app.Get<IJackpotRepository>().GetBigJackpotAsync();
        // Player 1's 5 + 3 = 8 wins matchday 1, and the 100 paid is a 34th of the stored 3400.
        Assert.Equal((1, "Anna", 100d, 8), Assert.Single(jackpots) is var j ? (j.SpieltagNr, j.Mitspieler, j.Geld, j.Punkte) : default);
        var daily = Assert.Single(await app.Get<IJackpotRepository>().GetSmallJackpotAsync());
        Assert.Equal((1, "Anna", 10d, 8), (daily.SpieltagNr, daily.Mitspieler, daily.Geld, daily.Punkte));
        var prizes = await app.Db.Preisgelds.AsNoTracking().OrderBy(p => p.Id).Select(p => new { p.Mitspieler, p.Geld }).ToListAsync();
        Assert.Equal(new[] { new { Mitspieler = (string?)"Anna", Geld = (int?)50 }, new { Mitspieler = (string?)"Ben", Geld = (int?)30 } }, prizes);
        var totals = await app.Get<IEwigRepository>().GetEwigGesamtAsync();
        Assert.Equal(new[] { ("Anna", 8, "2026/2027"), ("Ben", 2, "2026/2027") }, totals.Select(r => (r.Name, r.Punkte, r.Saison!)));
    }

    [Fact]
    public async Task EnteringResults_ScoresTipsAndPaysJackpotsAndPrizes_AndASecondSaveChangesNothing()
    {
        using var app = await CreateLeagueAsync();
        await app.StoreTipsAsync((11, 1, 2, 1), (12, 1, 1, 1), (11, 2, 1, 0), (12, 2, 2, 1));

        await app.EnterResultsAsync(1, (2, 1), (0, 0));
        await AssertCalculatedAsync(app);

        // A repeated save must not pay jackpots or prizes twice or add to the totals, so the same
        // end state is checked again.
        await app.EnterResultsAsync(1, (2, 1), (0, 0));
        await AssertCalculatedAsync(app);
    }

    [Fact]
    public async Task EnteringTips_ScoresThemAgainstStoredResults_AndAChangedTipIsRescored()
    {
        using var app = await CreateLeagueAsync();
        await app.EnterResultsAsync(1, (2, 1), (0, 0));

        await app.EnterTipsAsync(1, 1, (2, 1), (1, 1));
        await app.EnterTipsAsync(2, 1, (1, 0), (3, 3));
        // A 3:3 tip against 0:0 keeps the goal difference of 0 and scores 2.
        Assert.Equal(2, (await TipPointsAsync(app)).Single(t => t.Match == 12 && t.Player == 2).Points);

        // Changing that tip to 2:1, a wrong trend against 0:0, drops it to 0 and brings player 2
        // back to the expected state.
        await app.EnterTipsAsync(2, 1, (1, 0), (2, 1));
        await AssertCalculatedAsync(app);
    }

    [Fact]
    public async Task Points_FollowTheStoredPointValues()
    {
        using var app = await TestApp.CreateAsync();
        await app.AddPlayerAsync(1, "Anna");
        // PointsSettings is a singleton read from the database on first resolution, so these
        // values must be stored before the first recalculation.
        await app.SqlAsync("UPDATE Start SET Pkt_Genau = 4, Pkt_Daneben = 0");
        await app.EnterResultsAsync(1, (2, 1), (1, 1));

        await app.EnterTipsAsync(1, 1, (2, 1), (2, 2));

        // A 2:2 tip against 1:1 is worth 3 as one goal aside under the default values, but it
        // falls to the goal-difference value of 2 once Pkt_Daneben is 0.
        Assert.Equal(new (int?, int?, int?)[] { (11, 1, 4), (12, 1, 2) }, await TipPointsAsync(app));
    }

    [Fact]
    public async Task Recalculation_CancelledAfterItsDelete_KeepsTheStoredTips()
    {
        var cancelAfterTipDelete = new CancelAfterTipDelete();
        using var app = await TestApp.CreateAsync(services => services.ConfigureDbContext<AppDbContext>(options => options.AddInterceptors(cancelAfterTipDelete)));
        await app.AddPlayerAsync(1, "Anna");
        await app.EnterTipsAsync(1, 1, (2, 1), (1, 1));

        // The source is set only now, so the DELETE in the setup recalculation of EnterTipsAsync
        // ran without cancelling.
        cancelAfterTipDelete.Source = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            app.Get<IPlayerPointsService>().CalculatePointsForAllPlayersAsync(1, cancelAfterTipDelete.Source.Token));

        // Both tips must still have goals after the cancel, so the delete does not stay in effect
        // on its own.
        Assert.Equal(2, await app.Db.Tips.AsNoTracking().CountAsync(t => t.Heimtore != null));
    }

    /// <summary>Cancels its source once a DELETE on the Tip table has run, as a user's cancel would land there.</summary>
    private sealed class CancelAfterTipDelete : DbCommandInterceptor
    {
        public CancellationTokenSource? Source { get; set; }

        /// <summary>
        /// This runs after the command has executed, so the DELETE has already reached the database
        /// when the cancel is raised; the result passes through unchanged.
        /// </summary>
        public override ValueTask<int> NonQueryExecutedAsync(DbCommand command, CommandExecutedEventData eventData, int result, CancellationToken cancellationToken = default)
        {
            if (command.CommandText.StartsWith("DELETE FROM \"Tip\"", StringComparison.Ordinal))
                Source?.Cancel();
            return ValueTask.FromResult(result);
        }
    }
}
