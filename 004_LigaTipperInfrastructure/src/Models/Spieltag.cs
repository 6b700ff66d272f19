/*
 * Maps the keyless Spieltag table. SpieltagNr is varchar(50) here but an int in Spiel and SpTag.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("Spieltag")]
public class Spieltag
{
    [Column(TypeName = "varchar(50)")]
    public string? SpieltagNr { get; set; }

    [Column(TypeName = "timestamp")]
    public DateTime? Datum { get; set; }
}
