/*
 * Maps the Tagesjackpot table, keyed by a database-generated Id. Each row holds a matchday number,
 * a player name, an amount and points.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Table("Tagesjackpot")]
public class Tagesjackpot
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    public int? SpieltagNr { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Mitspieler { get; set; }

    /// <summary>
    /// Tjgeld reads column TJGeld and is an int, whereas Jackpot stores its Geld as a double.
    /// </summary>
    [Column("TJGeld")]
    public int? Tjgeld { get; set; }

    public int? Punkte { get; set; }
}
