/*
 * Maps one row of extra tips per player number, with Mitspieler as the key. With no Table
 * attribute, EF Core names the table after the DbSet property in AppDbContext, Zusatztipps.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

public class Zusatztipp
{
    [Key]
    public int? Mitspieler { get; set; }

    /// <summary>
    /// Columns named by digits, 1 to 5 and 16 to 18, map to underscore-prefixed properties because
    /// C# names cannot start with a digit.
    /// </summary>
    [Column("1")]
    public string? _1 { get; set; }

    [Column("2")]
    public string? _2 { get; set; }

    [Column("3")]
    public string? _3 { get; set; }

    [Column("4")]
    public string? _4 { get; set; }

    [Column("5")]
    public string? _5 { get; set; }

    [Column("16")]
    public string? _16 { get; set; }

    [Column("17")]
    public string? _17 { get; set; }

    [Column("18")]
    public string? _18 { get; set; }

    public string? Pokal { get; set; }

    public int? Punkte { get; set; }

    public int? Pokalpunkte { get; set; }

    [Column("Pokalrunde")]
    public string? Pokalrunde { get; set; }
}
