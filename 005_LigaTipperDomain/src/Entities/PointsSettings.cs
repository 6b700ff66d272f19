/*
 * Holds the points awarded per hit type, defaulting to 5, 3, 2, 2, 2 and 1, and exposes them by
 * type or as an ordered list of values for tie-breaking.
 */
namespace LigaTipper.Domain.Entities;

public class PointsSettings
{
    public int DirectHit { get; set; } = 5;
    public int OneGoalAside { get; set; } = 3;
    public int GoalDiff { get; set; } = 2;
    public int GoalSum { get; set; } = 2;
    public int GoalsHomeOrAway { get; set; } = 2;
    public int Trend { get; set; } = 1;

    /// <summary>
    /// Drops zero or negative values and duplicates, then sorts high to low; with the defaults the
    /// result is 5, 3, 2, 1.
    /// </summary>
    public IReadOnlyList<int> GetTieBreakPointValues()
    {
        return new[]
        {
            DirectHit,
            OneGoalAside,
            GoalDiff,
            GoalSum,
            GoalsHomeOrAway,
            Trend
        }.Where(points => points > 0)
         .Distinct()
         .OrderByDescending(points => points)
        .ToList();
    }

    public int GetPoints(TipHitType type)
    {
        // Any value outside the enum maps to 0 points.
        return type switch
        {
            TipHitType.DirectHit => DirectHit,
            TipHitType.OneGoalAside => OneGoalAside,
            TipHitType.GoalDiff => GoalDiff,
            TipHitType.GoalSum => GoalSum,
            TipHitType.HomeOrAwayGoals => GoalsHomeOrAway,
            TipHitType.Trend => Trend,
            _ => 0
        };
    }
}
