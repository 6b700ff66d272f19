/*
 * Keyless Entity Framework Core entity for one team's table figures such as points, goals and win,
 * draw and loss counts; every column is nullable, and having no key means EF Core reads it without
 * tracking changes.
 */
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Domain.Entities;

[Keyless]
public class TeamStatistic
{
    public int? Punkte { get; set; }
    public int? HPunkte { get; set; }
    public int? APunkte { get; set; }
    public int? Diff { get; set; }
    public int? Auswärtstore { get; set; }
    public string? Mannschaftsname { get; set; }
    public int? Heimtore { get; set; }
    public int? Sieg { get; set; }
    public int? Unent { get; set; }
    public int? Verloren { get; set; }
}
