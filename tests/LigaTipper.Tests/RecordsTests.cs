/*
 * Tests UpdateCurrentSeasonRecordsAsync on the all-time tables. Past-season rows are seeded by SQL
 * and two players are scored over two matchdays; then the totals, best matchdays and counts of
 * tips at each point value are checked. Rows sorts by points and then name, so the order the
 * repository returns does not matter.
 */
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using Xunit;

namespace LigaTipper.Tests;

/// <summary>The records page: all-time totals, best matchdays and N-pointers, refreshed for this season.</summary>
public class RecordsTests
{
    private static (string, int, string)[] Rows(List<EwigRow> rows) =>
        rows.OrderByDescending(r => r.Punkte).ThenBy(r => r.Name).Select(r => (r.Name, r.Punkte, r.Saison ?? string.Empty)).ToArray();

    [Fact]
    public async Task SeasonRecords_KeepPastSeasons_AndOnlyTheTopTenGetIn()
    {
        using var app = await TestApp.CreateAsync();
        for (var points = 6; points <= 15; points++)
            await app.SqlAsync("INSERT INTO EwigGesamt (Name, Punkte, Saison) VALUES ({0}, {1}, {2})", $"Alt{points}", points, "2025/2026");
        await app.SqlAsync("INSERT INTO EwigEinzel (Name, Punkte, Saison) VALUES ({0}, {1}, {2})", "Alt", 7, "2025/2026");
        await app.AddPlayerAsync(1, "Anna");
        await app.AddPlayerAsync(2, "Ben");
        await app.StoreTipsAsync((11, 1, 2, 1), (12, 1, 1, 1), (21, 1, 1, 0), (11, 2, 1, 0), (12, 2, 2, 1), (21, 2, 2, 0));
        // Anna scores 5 and 3 on matchday 1 and 5 on matchday 2, Ben 2 and 0, then 3.
        await app.EnterResultsAsync(1, (2, 1), (0, 0));
        await app.EnterResultsAsync(2, (1, 0));

        await app.Get<ISeasonRecordService>().UpdateCurrentSeasonRecordsAsync();

        // The tenth best of all totals is 7, so Anna's 13 gets in and Ben's 5 does not.
        var ewig = app.Get<IEwigRepository>();
        var totals = Rows(await ewig.GetEwigGesamtAsync());
        // There are ten past rows plus player 1, so past rows stay even when the 6 drops below
        // tenth place.
        Assert.Equal(11, totals.Length);
        Assert.Equal(("Anna", 13, "2026/2027"), Assert.Single(totals, r => r.Item3 == "2026/2027"));
        Assert.Equal(Enumerable.Range(6, 10).Reverse(), totals.Where(r => r.Item3 == "2025/2026").Select(r => r.Item2));
        // Each player appears once with their best matchday, 8 on day 1 and 3 on day 2, not with 5
        // or 2.
        Assert.Equal(new[] { ("Anna", 8, "2026/2027"), ("Alt", 7, "2025/2026"), ("Ben", 3, "2026/2027") }, Rows(await ewig.GetEwigEinzelAsync()));
        // These are counts of tips per point value: player 1 hit 5 twice, each player hit 3 once,
        // and only player 2 hit 2; players with no such tip are left out.
        Assert.Equal(new[] { ("Anna", 2, "2026/2027") }, Rows(await ewig.GetEwigTopNAsync(5)));
        Assert.Equal(new[] { ("Anna", 1, "2026/2027"), ("Ben", 1, "2026/2027") }, Rows(await ewig.GetEwigTopNAsync(3)));
        Assert.Equal(new[] { ("Ben", 1, "2026/2027") }, Rows(await ewig.GetEwigTopNAsync(2)));
    }
}
