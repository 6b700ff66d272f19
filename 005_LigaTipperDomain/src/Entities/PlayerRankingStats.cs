/*
 * Counts a player's tip hits per hit type and, separately, per awarded point value, for use as
 * ranking statistics. AddHit is the only writer: it bumps the counter for the given type and, when
 * points are positive, the entry for that point value. GetHitCount and GetHitCountByPoints read
 * them back, giving zero for an unknown type or an unseen point value.
 */
namespace LigaTipper.Domain.Entities;

public class PlayerRankingStats
{
    public int DirectHits { get; set; }
    public int OneGoalAsideHits { get; set; }
    public int GoalDiffHits { get; set; }
    public int GoalSumHits { get; set; }
    public int HomeOrAwayGoalHits { get; set; }
    public int CorrectTrends { get; set; }
    /// <summary>
    /// Keyed by points awarded; only positive point values ever get entries.
    /// </summary>
    public Dictionary<int, int> HitCountsByPoints { get; } = [];

    public int GetHitCountByPoints(int points)
    {
        return HitCountsByPoints.TryGetValue(points, out var count) ? count : 0;
    }

    public int GetHitCount(TipHitType type)
    {
        return type switch
        {
            TipHitType.DirectHit => DirectHits,
            TipHitType.OneGoalAside => OneGoalAsideHits,
            TipHitType.GoalDiff => GoalDiffHits,
            TipHitType.GoalSum => GoalSumHits,
            TipHitType.HomeOrAwayGoals => HomeOrAwayGoalHits,
            TipHitType.Trend => CorrectTrends,
            _ => 0
        };
    }

    public void AddHit(TipHitType type, int points)
    {
        switch (type)
        {
            case TipHitType.DirectHit:
                DirectHits++;
                break;
            case TipHitType.OneGoalAside:
                OneGoalAsideHits++;
                break;
            case TipHitType.GoalDiff:
                GoalDiffHits++;
                break;
            case TipHitType.GoalSum:
                GoalSumHits++;
                break;
            case TipHitType.HomeOrAwayGoals:
                HomeOrAwayGoalHits++;
                break;
            case TipHitType.Trend:
                CorrectTrends++;
                break;
        }

        // A hit worth zero or fewer points still counts under its type but never appears in the
        // dictionary.
        if (points <= 0)
        {
            return;
        }

        // Example: two hits worth 3 points leave HitCountsByPoints[3] equal to 2.
        HitCountsByPoints[points] = GetHitCountByPoints(points) + 1;
    }
}

public enum TipHitType
{
    DirectHit,
    OneGoalAside,
    GoalDiff,
    GoalSum,
    HomeOrAwayGoals,
    Trend
}
