/*
 * Maps the Preisgeld table of player names and whole-number amounts, keyed by a database-generated
 * Id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Table("Preisgeld")]
public class Preisgeld
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Mitspieler { get; set; }

    /// <summary>
    /// This is nullable here, and WinningsRepository turns a null into 0.
    /// </summary>
    public int? Geld { get; set; }
}
