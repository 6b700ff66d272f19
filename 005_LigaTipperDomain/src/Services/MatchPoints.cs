/*
 * Turns a final score into league points for each side: 3 and 0 for the winner and loser, 1 each
 * for a draw, and a pair of nulls while either score is missing.
 */
namespace LigaTipper.Domain.Services;

public static class MatchPoints
{
    public static (int? homePoints, int? awayPoints) Calculate(int? homeGoals, int? awayGoals)
    {
        if (homeGoals is null || awayGoals is null)
        {
            return (null, null);
        }

        if (homeGoals > awayGoals)
        {
            return (3, 0);
        }

        if (homeGoals < awayGoals)
        {
            return (0, 3);
        }

        return (1, 1);
    }
}
