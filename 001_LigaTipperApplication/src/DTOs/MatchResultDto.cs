/*
 * Holds one match's number, goals of each side and points awarded to each side, with the scores
 * and points nullable.
 */
namespace LigaTipper.Application.DTOs;

public class MatchResultDto
{
    public int SpielNr { get; set; }
    public int? HeimTore { get; set; }
    public int? Auswaertstore { get; set; }
    public int? HPunkte { get; set; }
    public int? APunkte { get; set; }
}
