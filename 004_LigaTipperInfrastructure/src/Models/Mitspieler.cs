/*
 * Maps the keyless Mitspieler table of player rows, keyed in other tables by MitspielerNr, which
 * EF Core reads but never saves.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("Mitspieler")]
public class Mitspieler
{
    public int? MitspielerNr { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Mitspielername { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Farbe { get; set; }

    [Column(TypeName = "varchar(255)")]
    public string? MitSpielernameLang { get; set; }

    /// <summary>
    /// The attributes give the exact column spellings EMail and PWD, which differ in case from the
    /// property names.
    /// </summary>
    [Column("EMail", TypeName = "varchar(255)")]
    public string? Email { get; set; }

    [Column("PWD", TypeName = "varchar(255)")]
    public string? Pwd { get; set; }
}
