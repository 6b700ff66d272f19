/*
 * Scores a tip against a match result using the values in PointsSettings. DetermineHitType first
 * requires the tip to predict the same outcome as the match, read from matchHomePoints (3 home
 * win, 1 draw, 0 away win). It then tests hit types from most to least exact and returns the first
 * whose setting is non-zero. CalculatePoints maps that type to its configured points and gives 0
 * when the trend is wrong.
 */
using LigaTipper.Domain.Entities;

namespace LigaTipper.Domain.Services;

public class PointsCalculator
{
    /// <summary>
    /// Held by reference and exposed through Settings, so changes to that PointsSettings object
    /// after construction affect later scoring.
    /// </summary>
    private readonly PointsSettings _settings;

    public PointsCalculator(PointsSettings settings)
    {
        _settings = settings;
    }

    public PointsSettings Settings => _settings;

    public int CalculatePoints(int matchHomeGoals, int matchAwayGoals, int tipHomeGoals, int tipAwayGoals, int matchHomePoints)
    {
        var hitType = DetermineHitType(matchHomeGoals, matchAwayGoals, tipHomeGoals, tipAwayGoals, matchHomePoints);
        // A null hit type, meaning a wrong trend, falls to the default arm and yields 0.
        return hitType switch
        {
            TipHitType.DirectHit => _settings.DirectHit,
            TipHitType.OneGoalAside => _settings.OneGoalAside,
            TipHitType.GoalDiff => _settings.GoalDiff,
            TipHitType.GoalSum => _settings.GoalSum,
            TipHitType.HomeOrAwayGoals => _settings.GoalsHomeOrAway,
            TipHitType.Trend => _settings.Trend,
            _ => 0
        };
    }

    public TipHitType? DetermineHitType(int matchHomeGoals, int matchAwayGoals, int tipHomeGoals, int tipAwayGoals, int matchHomePoints)
    {
        // Trend is judged from the match's home points, not its goals, so matchHomePoints must be
        // 3, 1 or 0; any other value makes every tip miss.
        var hasCorrectTrend =
            (matchHomePoints == 3 && tipHomeGoals > tipAwayGoals) ||
            (matchHomePoints == 1 && tipHomeGoals == tipAwayGoals) ||
            (matchHomePoints == 0 && tipHomeGoals < tipAwayGoals);

        if (!hasCorrectTrend)
        {
            return null;
        }

        // Each check is skipped when its setting is 0, so a tip drops through to a lower category
        // instead.
        if (_settings.DirectHit != 0 && matchHomeGoals == tipHomeGoals && matchAwayGoals == tipAwayGoals)
        {
            return TipHitType.DirectHit;
        }

        // Example: result 2:1 with tip 2:0 keeps the trend and the home goals, and the away goals
        // are off by one, so this gives OneGoalAside.
        if (_settings.OneGoalAside != 0 && matchHomeGoals == tipHomeGoals && Math.Abs(matchAwayGoals - tipAwayGoals) == 1)
        {
            return TipHitType.OneGoalAside;
        }

        if (_settings.OneGoalAside != 0 && matchAwayGoals == tipAwayGoals && Math.Abs(matchHomeGoals - tipHomeGoals) == 1)
        {
            return TipHitType.OneGoalAside;
        }

        // For draws only, both sides off by one also counts: result 1:1 with tip 2:2 gives
        // OneGoalAside.
        if (matchHomePoints == 1 && _settings.OneGoalAside != 0 &&
            Math.Abs(matchHomeGoals - tipHomeGoals) == 1 && Math.Abs(matchAwayGoals - tipAwayGoals) == 1)
        {
            return TipHitType.OneGoalAside;
        }

        // Example: result 3:1 with tip 2:0 has the same difference of 2; for draws the difference
        // is always 0, so any draw tip reaching here gets GoalDiff while its setting is non-zero.
        if (_settings.GoalDiff != 0 && (matchHomeGoals - matchAwayGoals) == (tipHomeGoals - tipAwayGoals))
        {
            return TipHitType.GoalDiff;
        }

        // Example: result 3:0 with tip 2:1 has the same goal sum of 3.
        if (_settings.GoalSum != 0 && (matchHomeGoals + matchAwayGoals) == (tipHomeGoals + tipAwayGoals))
        {
            return TipHitType.GoalSum;
        }

        // Example: result 3:0 with tip 1:0 matches only the away goals.
        if (_settings.GoalsHomeOrAway != 0 && (matchHomeGoals == tipHomeGoals || matchAwayGoals == tipAwayGoals))
        {
            return TipHitType.HomeOrAwayGoals;
        }

        // Correct trend and nothing more; this is returned even when the Trend setting is 0, and
        // CalculatePoints then gives 0.
        return TipHitType.Trend;
    }
}
