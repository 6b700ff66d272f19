/*
 * Maps the keyless Ewig9er table, whose Name, Anzahl and Saison rows can be queried but never
 * saved through EF Core.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("Ewig9er")]
public class Ewig9er
{
    [Column(TypeName = "varchar(50)")]
    public string? Name { get; set; }

    public int? Anzahl { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Saison { get; set; }
}
