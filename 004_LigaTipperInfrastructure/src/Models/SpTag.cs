/*
 * Maps the keyless SpTag table, which pairs a SpielNr with a SpieltagNr.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("SpTag")]
public class SpTag
{
    public int? SpielNr { get; set; }

    public int? SpieltagNr { get; set; }
}
