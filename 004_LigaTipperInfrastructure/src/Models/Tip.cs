/*
 * Maps the Tip table: one predicted score per SpielNr and MitspielerNr, keyed by a TipNr the
 * database generates.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Table("Tip")]
public class Tip
{
    public int? SpielNr { get; set; }

    /// <summary>
    /// The column is named TipNR. A new Tip leaves this null until SaveChanges reads back the
    /// generated value.
    /// </summary>
    [Key]
    [Column("TipNR")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int? TipNr { get; set; }

    public int? MitspielerNr { get; set; }

    public int? Heimtore { get; set; }

    public int? Auswärtstore { get; set; }

    public int? Punkte { get; set; }
}
