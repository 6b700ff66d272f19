/*
 * Maps the keyless EwigTreffer table, which has the same Name, Anzahl and Saison shape as the Ewig
 * tables.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("EwigTreffer")]
public class EwigTreffer
{
    [Column(TypeName = "varchar(50)")]
    public string? Name { get; set; }

    public int? Anzahl { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Saison { get; set; }
}
