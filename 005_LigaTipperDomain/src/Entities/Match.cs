/*
 * Match row in which every field is nullable, so a match without a result can carry null goals and
 * null points.
 */
namespace LigaTipper.Domain.Entities;

public class Match
{
    public int? MatchId { get; set; }
    public int? MatchdayId { get; set; }
    public string? HomeTeam { get; set; }
    public string? AwayTeam { get; set; }
    public int? HomeGoals { get; set; }
    public int? AwayGoals { get; set; }
    public int? HomePoints { get; set; }
    public int? AwayPoints { get; set; }
}
