/*
 * Maps the keyless Grafik table. SummeVonPunkte reads the column whose name contains spaces,
 * "Summe von Punkte".
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("Grafik")]
public class Grafik
{
    [Column("Summe von Punkte", TypeName = "float")]
    public double? SummeVonPunkte { get; set; }

    public int? MitspielerNr { get; set; }

    public int? Spieltag { get; set; }
}
