/*
 * Data row pairing a Mitspieler with a whole-number Geld amount.
 */
namespace LigaTipper.Domain.Entities;

public class WinningsRow
{
    public string? Mitspieler { get; set; }
    public int Geld { get; set; }
}
