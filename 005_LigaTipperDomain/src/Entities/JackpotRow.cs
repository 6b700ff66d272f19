/*
 * Data row pairing a Mitspieler with a SpieltagNr, a fractional Geld amount and Punkte.
 */
namespace LigaTipper.Domain.Entities;

public class JackpotRow
{
    public string Mitspieler { get; set; } = string.Empty;
    public int SpieltagNr { get; set; }
    public double Geld { get; set; }
    public int Punkte { get; set; }
}
