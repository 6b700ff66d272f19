/*
 * Maps the Jackpot table, keyed by an Id the database assigns, with the player stored as a name
 * string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Table("Jackpot")]
public class Jackpot
{
    /// <summary>
    /// A new Jackpot keeps Id 0 until SaveChanges reads back the identity value the database
    /// generates.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    public int? SpieltagNr { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Mitspieler { get; set; }

    [Column(TypeName = "float")]
    public double? Geld { get; set; }

    public int? Punkte { get; set; }
}
