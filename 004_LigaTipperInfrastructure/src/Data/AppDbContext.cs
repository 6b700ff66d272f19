/*
 * Exposes one DbSet per table of the tipping database and adds the model rules that the attributes
 * on the entity classes do not express. The constructor that takes options is the one dependency
 * injection can call, and the parameterless one leaves provider setup to OnConfiguring.
 * OnModelCreating maps TeamStatistic, which has no DbSet here, onto a keyless view and fixes how
 * Spiel gets its key. Repositories such as WinningsRepository receive an instance and query the
 * sets through it.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Infrastructure.Models;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Data;

public class AppDbContext : DbContext
{
    /// <summary>
    /// With no options passed, a database provider has to be set in OnConfiguring before the first
    /// query, or EF Core throws when the context is used.
    /// </summary>
    public AppDbContext()
    {
    }

    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options)
    {
    }

    public virtual DbSet<Ewig> Ewigs { get; set; }

    public virtual DbSet<Ewig10er> Ewig10ers { get; set; }

    public virtual DbSet<Ewig1er> Ewig1ers { get; set; }

    public virtual DbSet<Ewig2er> Ewig2ers { get; set; }

    public virtual DbSet<Ewig3er> Ewig3ers { get; set; }

    public virtual DbSet<Ewig4er> Ewig4ers { get; set; }

    public virtual DbSet<Ewig5er> Ewig5ers { get; set; }

    public virtual DbSet<Ewig6er> Ewig6ers { get; set; }

    public virtual DbSet<Ewig7er> Ewig7ers { get; set; }

    public virtual DbSet<Ewig8er> Ewig8ers { get; set; }

    public virtual DbSet<Ewig9er> Ewig9ers { get; set; }

    public virtual DbSet<EwigEinzel> EwigEinzels { get; set; }

    public virtual DbSet<EwigGesamt> EwigGesamts { get; set; }

    public virtual DbSet<EwigTreffer> EwigTreffers { get; set; }

    public virtual DbSet<Grafik> Grafiks { get; set; }

    public virtual DbSet<Jackpot> Jackpots { get; set; }

    public virtual DbSet<Mannschaften> Mannschaftens { get; set; }

    public virtual DbSet<MannschaftenInternet> MannschaftenInternets { get; set; }

    public virtual DbSet<Mitspieler> Mitspielers { get; set; }

    public virtual DbSet<Preisgeld> Preisgelds { get; set; }

    public virtual DbSet<SpTag> SpTags { get; set; }

    public virtual DbSet<Spiel> Spiels { get; set; }

    public virtual DbSet<Spieltag> Spieltags { get; set; }

    public virtual DbSet<Start> Starts { get; set; }

    public virtual DbSet<Tagesjackpot> Tagesjackpots { get; set; }

    public virtual DbSet<Tip> Tips { get; set; }

    public virtual DbSet<Zusatztipp> Zusatztipps { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured) { }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<TeamStatistic>(eb =>
        {
            // Without a key, EF Core never tracks TeamStatistic rows, so they can be queried but
            // never saved through SaveChanges.
            eb.HasNoKey();
            // Mapping to a view rather than a table keeps migrations from trying to create a
            // TeamStatistics table.
            eb.ToView("TeamStatistics");
        });

        modelBuilder.Entity<Spiel>(eb =>
        {
            eb.HasKey(e => e.SpielNr);
            // The database does not generate SpielNr, so a new Spiel must carry its number before
            // SaveChanges. This fluent rule takes precedence over the attribute settings on the
            // class.
            eb.Property(e => e.SpielNr).ValueGeneratedNever();
        });
    }
}
