using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("Mannschaften_Internet")]
public class MannschaftenInternet
{
    public int? Nummer { get; set; }

    /// <summary>
    /// The column keeps its underscore. The property name drops it. Mannschaftname's attribute
    /// sets only the type, so its column is named exactly as the property.
    /// </summary>
    [Column("Mannschaftsname_Internet", TypeName = "varchar(50)")]
    public string? MannschaftsnameInternet { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Mannschaftname { get; set; }
}
