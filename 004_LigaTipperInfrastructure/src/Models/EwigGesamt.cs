/*
 * Maps the keyless EwigGesamt table of Name, Punkte and Saison rows, which EF Core reads but never
 * saves.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("EwigGesamt")]
public class EwigGesamt
{
    [Column(TypeName = "varchar(50)")]
    public string? Name { get; set; }

    public int? Punkte { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Saison { get; set; }
}
