/*
 * Maps the keyless Start table, whose columns hold numeric values such as places, jackpots and
 * point weights alongside text paths and mail settings in one wide row. Being keyless, it can be
 * read through AppDbContext.Starts, but EF Core cannot save changes to it.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Models;

[Keyless]
[Table("Start")]
public class Start
{
    public int? Tip { get; set; }

    /// <summary>
    /// A C# name cannot begin with a digit, so _1platz through _5platz carry a leading underscore
    /// and the attribute restores the column name, for example 1Platz.
    /// </summary>
    [Column("1Platz")]
    public int? _1platz { get; set; }

    [Column("2Platz")]
    public int? _2platz { get; set; }

    [Column("3Platz")]
    public int? _3platz { get; set; }

    [Column("4Platz")]
    public int? _4platz { get; set; }

    [Column("5Platz")]
    public int? _5platz { get; set; }

    public int? Tagesjackpot { get; set; }

    public int? Jackpot { get; set; }

    public int? Jackpotgrenze { get; set; }

    public int? Major { get; set; }

    public int? Minor { get; set; }

    /// <summary>
    /// Each Pkt property drops the underscore its column keeps, so PktGenau reads Pkt_Genau.
    /// </summary>
    [Column("Pkt_Genau")]
    public int? PktGenau { get; set; }

    [Column("Pkt_Daneben")]
    public int? PktDaneben { get; set; }

    [Column("Pkt_Differenz")]
    public int? PktDifferenz { get; set; }

    [Column("Pkt_Gesamtzahl")]
    public int? PktGesamtzahl { get; set; }

    [Column("Pkt_HoATore")]
    public int? PktHoAtore { get; set; }

    [Column("Pkt_Tendenz")]
    public int? PktTendenz { get; set; }

    /// <summary>
    /// The column is spelled eMail with a lower-case e, unlike the EMail column of Mitspieler.
    /// </summary>
    [Column("eMail", TypeName = "varchar(100)")]
    public string? EMail { get; set; }

    public int? Account { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? OutputPath { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? Background { get; set; }

    [Column(TypeName = "varchar(50)")]
    public string? BackButton { get; set; }

    /// <summary>
    /// Cgipath, Cgimail and Htmlsettings read the upper-case columns CGIPath, CGIMail and
    /// HTMLSettings.
    /// </summary>
    [Column("CGIPath", TypeName = "varchar(250)")]
    public string? Cgipath { get; set; }

    [Column("CGIMail", TypeName = "varchar(100)")]
    public string? Cgimail { get; set; }

    [Column("HTMLSettings", TypeName = "varchar(50)")]
    public string? Htmlsettings { get; set; }
}
