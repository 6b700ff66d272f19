/*
 * Tests GetCurrentMatchdayInfoAsync after one scored matchday: the current and next day, the next
 * kick-off from the script, and the two jackpot amounts with Jackpotgrenze at 0.
 */
using LigaTipper.Application.Services.Interfaces;
using Xunit;

namespace LigaTipper.Tests;

public class MatchdayServiceTests
{
    [Fact]
    public async Task NextMatchdayJackpots_AreTheSharesLessWhatEachJackpotPaid()
    {
        using var app = await TestApp.CreateAsync();
        await app.AddPlayerAsync(1, "Anna");
        await app.AddPlayerAsync(2, "Ben");
        await app.SqlAsync("UPDATE Start SET Jackpot = 3400, Tagesjackpot = 340, Jackpotgrenze = 0");
        await app.EnterTipsAsync(1, 1, (2, 1));
        await app.EnterTipsAsync(2, 1, (2, 1));
        await app.EnterResultsAsync(1, (2, 1));

        var info = await app.Get<IMatchdayService>().GetCurrentMatchdayInfoAsync();

        // Both players tipped 2:1 and score 5 each, so they tie on matchday 1.
        Assert.Equal((1, 2), (info.CurrentMatchday, info.NextMatchday));
        Assert.Equal(new DateTime(2026, 9, 5, 15, 30, 0), info.NextMatchDayDate);
        Assert.Equal(100d, info.BigJackpot);
        Assert.Equal(20, info.SmallJackpot);
        Assert.True(info.IsBigJackpotEnabled && info.IsSmallJackpotEnabled);
    }
}
