/*
 * Maps the keyless Mannschaften table, which pairs a Nummer with a Mannschaftsname and is
 * read-only to EF Core.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("Mannschaften")]
public class Mannschaften
{
    public int? Nummer { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Mannschaftsname { get; set; }
}
