/*
 * Stores and reads each player's extra season tips as rows of Zusatztipps, keyed by the Mitspieler
 * column. EnsureSchemaAsync adds the Pokalrunde column if the table lacks it and fills it in from
 * Pokalpunkte. It should run before the mapped queries, because they read and write Pokalrunde.
 * Read methods skip rows with no player and turn missing points into 0. SaveAsync either updates
 * the player's row or creates one, but never writes Punkte.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using LigaTipper.Infrastructure.Models;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Repositories;

public class ExtraTipRepository : IExtraTipRepository
{
    private readonly AppDbContext _db;

    public ExtraTipRepository(AppDbContext db) => _db = db;

    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            var conn = _db.Database.GetDbConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info('Zusatztipps');";
            var hasCupRound = false;

            var reader = await cmd.ExecuteReaderAsync(ct);
            try
            {
                while (await reader.ReadAsync(ct))
                {
                    // In the result of SQLite's table_info, column 1 holds the column name, and
                    // the match ignores case.
                    if (string.Equals(reader.GetString(1), "Pokalrunde", StringComparison.OrdinalIgnoreCase))
                        hasCupRound = true;
                }
            }
            finally
            {
                // The reader is disposed before the same command object is reused for the next
                // statements.
                await reader.DisposeAsync();
            }

            if (!hasCupRound)
            {
                cmd.CommandText = "ALTER TABLE \"Zusatztipps\" ADD COLUMN \"Pokalrunde\" TEXT NULL;";
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // This turns a points value into a round label; for example, Pokalpunkte 6 becomes
            // 'Viertelfinale'. A value that is not listed, such as 5 or NULL, falls to ELSE and
            // keeps Pokalrunde NULL. Labels that already exist are never overwritten.
            cmd.CommandText = @"UPDATE ""Zusatztipps"" SET ""Pokalrunde"" = CASE ""Pokalpunkte"" WHEN 0 THEN 'keine' WHEN 2 THEN '1. Runde' WHEN 4 THEN 'Achtelfinale' WHEN 6 THEN 'Viertelfinale' WHEN 8 THEN 'Halbfinale' WHEN 10 THEN 'Finale' WHEN 12 THEN 'Pokalsieger' ELSE ""Pokalrunde"" END WHERE ""Pokalrunde"" IS NULL;";
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            await _db.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// Rows without a Mitspieler are left out, and a null Pokalpunkte or Punkte becomes 0.
    /// Pokalrunde stays null when it has not been set.
    /// </summary>
    public async Task<List<ExtraTip>> GetAllAsync(CancellationToken ct = default) =>
        await _db.Zusatztipps.AsNoTracking()
            .Where(x => x.Mitspieler.HasValue)
            .Select(x => new ExtraTip
            {
                PlayerId = x.Mitspieler!.Value,
                Champion = x._1, Place2 = x._2, Place3 = x._3, Place4 = x._4, Place5 = x._5,
                Relegated1 = x._16, Relegated2 = x._17, Relegated3 = x._18,
                CupWinner = x.Pokal,
                CupPoints = x.Pokalpunkte ?? 0,
                CupRound = x.Pokalrunde,
                TotalPoints = x.Punkte ?? 0
            })
            .ToListAsync(ct);

    /// <summary>
    /// The entity is loaded with tracking, so SaveChangesAsync turns the changes into an UPDATE, or
    /// into an INSERT for a new row. If several rows match the player, only the first is changed.
    /// TotalPoints is ignored, so a new row keeps Punkte null.
    /// </summary>
    public async Task SaveAsync(ExtraTip tip, CancellationToken ct = default)
    {
        var e = await _db.Zusatztipps.FirstOrDefaultAsync(x => x.Mitspieler == tip.PlayerId, ct);
        if (e is null)
        {
            e = new Zusatztipp { Mitspieler = tip.PlayerId };
            _db.Zusatztipps.Add(e);
        }

        e._1 = tip.Champion; e._2 = tip.Place2; e._3 = tip.Place3; e._4 = tip.Place4; e._5 = tip.Place5;
        e._16 = tip.Relegated1; e._17 = tip.Relegated2; e._18 = tip.Relegated3;
        e.Pokal = tip.CupWinner;
        e.Pokalpunkte = tip.CupPoints;
        e.Pokalrunde = tip.CupRound;

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A missing Punkte becomes 0. If two rows share a Mitspieler, ToDictionaryAsync throws on the
    /// duplicate key.
    /// </summary>
    public async Task<Dictionary<int, int>> GetAllPunkteAsync(CancellationToken ct = default) =>
        await _db.Zusatztipps.AsNoTracking()
            .Where(z => z.Mitspieler != null)
            .ToDictionaryAsync(z => z.Mitspieler!.Value, z => z.Punkte ?? 0, ct)
            .ConfigureAwait(false);

    public async Task<int> GetPunkteForPlayerAsync(int playerId, CancellationToken ct = default)
    {
        var zusatz = await _db.Zusatztipps
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Mitspieler == playerId, ct)
            .ConfigureAwait(false);
        // A missing row and a null Punkte both give 0, so callers cannot tell them apart.
        return zusatz?.Punkte ?? 0;
    }
}
