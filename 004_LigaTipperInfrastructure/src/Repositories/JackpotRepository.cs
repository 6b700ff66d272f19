/*
 * Reads the big jackpot from Jackpots and the small jackpot from Tagesjackpots through the shared
 * AppDbContext. Both list methods project into the same JackpotRow shape, ordered by matchday, so
 * callers can handle either list the same way. The sum methods total each table's money column in
 * the database.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Repositories;

public class JackpotRepository : IJackpotRepository
{
    private readonly AppDbContext _db;

    public JackpotRepository(AppDbContext db)
    {
        _db = db;
    }

    public async Task<List<JackpotRow>> GetBigJackpotAsync(CancellationToken ct = default)
    {
        return await _db.Jackpots
            .OrderBy(j => j.SpieltagNr)
            .Select(j => new JackpotRow
            {
                SpieltagNr = j.SpieltagNr ?? 0,
                Mitspieler = j.Mitspieler ?? string.Empty,
                Geld = j.Geld ?? 0,
                Punkte = j.Punkte ?? 0
            })
            .ToListAsync(ct);
    }

    public async Task<List<JackpotRow>> GetSmallJackpotAsync(CancellationToken ct = default)
    {
        return await _db.Tagesjackpots
            .OrderBy(j => j.SpieltagNr)
            .Select(j => new JackpotRow
            {
                SpieltagNr = j.SpieltagNr ?? 0,
                Mitspieler = j.Mitspieler ?? string.Empty,
                Geld = j.Tjgeld ?? 0,
                Punkte = j.Punkte ?? 0
            })
            .ToListAsync(ct);
    }

    public async Task<double> GetBigJackpotSumAsync(CancellationToken ct = default)
    {
        return await _db.Jackpots.SumAsync(j => j.Geld, ct) ?? 0;
    }

    public async Task<double> GetSmallJackpotSumAsync(CancellationToken ct = default)
    {
        return await _db.Tagesjackpots.SumAsync(j => j.Tjgeld, ct) ?? 0;
    }
}
