/*
 * Plain data row holding a name, a point total and an optional Saison value.
 */
namespace LigaTipper.Domain.Entities;

public class EwigRow
{
    public string Name { get; set; } = string.Empty;
    public int Punkte { get; set; }
    public string? Saison { get; set; }
}
