/*
 * Pairs a matchday number with text for showing its date.
 */
namespace LigaTipper.Domain.Entities;

public class MatchdayItem
{
    public int Matchday { get; set; }
    public string DateText { get; set; } = string.Empty;
}
