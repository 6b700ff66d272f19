/*
 * Mutable record of one player's extra tips: a champion, places two to five, three relegated
 * teams, a cup winner and cup round, with cup and total point counts.
 */
namespace LigaTipper.Domain.Entities;

public sealed class ExtraTip
{
    public int PlayerId { get; set; }
    public string? Champion { get; set; }
    public string? Place2 { get; set; }
    public string? Place3 { get; set; }
    public string? Place4 { get; set; }
    public string? Place5 { get; set; }
    public string? Relegated1 { get; set; }
    public string? Relegated2 { get; set; }
    public string? Relegated3 { get; set; }
    public string? CupWinner { get; set; }
    public string? CupRound { get; set; }
    public int CupPoints { get; set; }
    public int TotalPoints { get; set; }
}
