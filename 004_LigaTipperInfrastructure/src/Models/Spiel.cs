/*
 * Maps the Spiel table with one row per SpielNr. It is the entity that AppDbContext configures
 * fluently so that the key is never database-generated. It holds the home and away teams, the
 * goals, and the points for each side.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Table("Spiel")]
public class Spiel
{
    [Key]
    [Column("SpielNr")]
    public int? SpielNr { get; set; }

    public int? SpieltagNr { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Heimmannschaft { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Strich { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Auswärtsmannschaft { get; set; }

    public int? Heimtore { get; set; }

    public int? Auswärtstore { get; set; }

    /// <summary>
    /// Hpunkte and Apunkte read the columns HPunkte and APunkte. The attribute keeps the capital P
    /// that the property names drop.
    /// </summary>
    [Column("HPunkte")]
    public int? Hpunkte { get; set; }

    [Column("APunkte")]
    public int? Apunkte { get; set; }
}
