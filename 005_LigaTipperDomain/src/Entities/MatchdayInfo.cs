/*
 * Data holder for a selected, current and next matchday with optional dates, plus a fractional big
 * jackpot, a whole-number small jackpot and an enable flag for each.
 */
namespace LigaTipper.Domain.Entities;

public class MatchdayInfo
{
    public int SelectedMatchday { get; set; }
    public int CurrentMatchday { get; set; }
    public DateTime? Date { get; set; }
    public int NextMatchday { get; set; }
    public DateTime? NextMatchDayDate { get; set; }
    public double BigJackpot { get; set; }
    public int SmallJackpot { get; set; }
    public bool IsBigJackpotEnabled { get; set; }
    public bool IsSmallJackpotEnabled { get; set; }
}
