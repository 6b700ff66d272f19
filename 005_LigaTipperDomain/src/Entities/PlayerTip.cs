/*
 * One player's tip for one match; goals and points are nullable and may be unset.
 */
namespace LigaTipper.Domain.Entities;

public class PlayerTip
{
    public int MatchId { get; set; }
    public int TipId { get; set; }
    public int PlayerId { get; set; }
    public int? HomeGoals { get; set; }
    public int? AwayGoals { get; set; }
    public int? Points { get; set; }
}
