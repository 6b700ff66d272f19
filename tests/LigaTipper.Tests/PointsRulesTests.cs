/*
 * Unit tests of PointsCalculator and PointsSettings with no database. The theory sets one point
 * value to zero by reflection and checks which hit type a tip gets and what it scores. The fact
 * checks the descending point values used for tie-breaks and how PlayerRankingStats counts hits
 * under them.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Services;
using Xunit;

namespace LigaTipper.Tests;

/// <summary>The scoring rules under every recalculation and the tie-break values of the standings and prizes.</summary>
public class PointsRulesTests
{
    [Theory]
    [InlineData(null, 2, 1, 2, 1, TipHitType.DirectHit, 5)]
    [InlineData(null, 2, 1, 2, 0, TipHitType.OneGoalAside, 3)]
    [InlineData(null, 2, 1, 3, 1, TipHitType.OneGoalAside, 3)]
    [InlineData(null, 1, 1, 2, 2, TipHitType.OneGoalAside, 3)]
    [InlineData(null, 1, 1, 3, 3, TipHitType.GoalDiff, 2)]
    [InlineData(null, 3, 1, 4, 2, TipHitType.GoalDiff, 2)]
    [InlineData(null, 3, 1, 4, 0, TipHitType.GoalSum, 2)]
    [InlineData(null, 3, 1, 5, 1, TipHitType.HomeOrAwayGoals, 2)]
    [InlineData(null, 3, 1, 1, 0, TipHitType.Trend, 1)]
    [InlineData(null, 2, 1, 1, 2, null, 0)]
    [InlineData(null, 1, 1, 1, 0, null, 0)]
    [InlineData(nameof(PointsSettings.DirectHit), 2, 1, 2, 1, TipHitType.GoalDiff, 2)]
    [InlineData(nameof(PointsSettings.OneGoalAside), 2, 1, 2, 0, TipHitType.HomeOrAwayGoals, 2)]
    [InlineData(nameof(PointsSettings.Trend), 3, 1, 1, 0, TipHitType.Trend, 0)]
    public void PointsCalculator_GivesTheBestHitType_SkipsTypesSetToZero_AndAWrongTrendScoresNothing(
        string? typeSetToZero, int matchHome, int matchAway, int tipHome, int tipAway, TipHitType? expectedType, int expectedPoints)
    {
        var settings = new PointsSettings();
        if (typeSetToZero != null)
            typeof(PointsSettings).GetProperty(typeSetToZero)!.SetValue(settings, 0);
        var calculator = new PointsCalculator(settings);
        // The home side's points, 3, 1 or 0, stand for the match outcome; a 2:1 result gives 3.
        var outcome = MatchPoints.Calculate(matchHome, matchAway).homePoints!.Value;

        // With DirectHit at 0, an exact 2:1 falls to GoalDiff; with OneGoalAside at 0, 2:0 against
        // 2:1 falls to HomeOrAwayGoals; with Trend at 0, the type stays Trend but scores 0.
        Assert.Equal(expectedType, calculator.DetermineHitType(matchHome, matchAway, tipHome, tipAway, outcome));
        Assert.Equal(expectedPoints, calculator.CalculatePoints(matchHome, matchAway, tipHome, tipAway, outcome));
    }

    [Fact]
    public void TieBreakValues_AreTheDistinctPositivePointValuesHighestFirst_AndHitsCountUnderTheirPoints()
    {
        // The defaults 5, 3, 2, 2, 2 and 1 lose their duplicates; below, the 0 is dropped and the
        // two 3s merge.
        Assert.Equal(new[] { 5, 3, 2, 1 }, new PointsSettings().GetTieBreakPointValues());
        var settings = new PointsSettings { DirectHit = 4, OneGoalAside = 0, GoalDiff = 3, GoalSum = 2, GoalsHomeOrAway = 3, Trend = 1 };
        Assert.Equal(new[] { 4, 3, 2, 1 }, settings.GetTieBreakPointValues());

        var stats = new PlayerRankingStats();
        foreach (var type in new[] { TipHitType.GoalDiff, TipHitType.GoalSum, TipHitType.HomeOrAwayGoals, TipHitType.DirectHit })
            stats.AddHit(type, settings.GetPoints(type));
        stats.AddHit(TipHitType.Trend, 0);

        // Under 4, 3, 2 and 1, the direct hit counts at 4, goal difference and home-or-away goals
        // both count at 3, and goal sum counts at 2. The trend scored 0 and counts under no value,
        // though CorrectTrends still counts it.
        Assert.Equal(new[] { 1, 2, 1, 0 }, settings.GetTieBreakPointValues().Select(stats.GetHitCountByPoints));
        Assert.Equal((1, 1, 1), (stats.GoalSumHits, stats.HomeOrAwayGoalHits, stats.CorrectTrends));
    }
}
