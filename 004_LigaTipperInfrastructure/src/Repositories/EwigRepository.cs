/*
 * Reads the all-time ranking tables into lists of EwigRow, sorted by Punkte from highest to
 * lowest, without tracking the entities. All three queries use the same projection: a missing Name
 * becomes an empty string and a missing count becomes 0. Sorting therefore treats those rows as
 * having 0. GetEwigTopNAsync uses its n argument to pick one of ten tables and reuses the same row
 * shape for them.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Repositories;

public class EwigRepository : IEwigRepository
{
    /// <summary>
    /// The context comes in through the constructor and is shared by every query in this
    /// repository.
    /// </summary>
    private readonly AppDbContext _db;

    public EwigRepository(AppDbContext db) => _db = db;

    /// <summary>
    /// The projection runs before the ordering, so a row whose Punkte is null sorts as 0. The order
    /// of rows with equal points is not fixed by the query.
    /// </summary>
    public async Task<List<EwigRow>> GetEwigGesamtAsync(CancellationToken ct = default) =>
        await _db.EwigGesamts
            .AsNoTracking()
            .Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Punkte ?? 0, Saison = e.Saison })
            .OrderByDescending(x => x.Punkte)
            .ToListAsync(ct);

    /// <summary>
    /// This has the same projection, null handling and ordering as GetEwigGesamtAsync, but reads
    /// EwigEinzels.
    /// </summary>
    public async Task<List<EwigRow>> GetEwigEinzelAsync(CancellationToken ct = default) =>
        await _db.EwigEinzels
            .AsNoTracking()
            .Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Punkte ?? 0, Saison = e.Saison })
            .OrderByDescending(x => x.Punkte)
            .ToListAsync(ct);

    /// <summary>
    /// The number n chooses which table to read, from 1 to 10; for example, n = 3 reads Ewig3ers.
    /// Each table's Anzahl is put into Punkte, so callers sort and display counts like points.
    /// </summary>
    public async Task<List<EwigRow>> GetEwigTopNAsync(int n, CancellationToken ct = default)
    {
        return n switch
        {
            1 => await _db.Ewig1ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            2 => await _db.Ewig2ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            3 => await _db.Ewig3ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            4 => await _db.Ewig4ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            5 => await _db.Ewig5ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            6 => await _db.Ewig6ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            7 => await _db.Ewig7ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            8 => await _db.Ewig8ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            9 => await _db.Ewig9ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            10 => await _db.Ewig10ers.AsNoTracking().Select(e => new EwigRow { Name = e.Name ?? string.Empty, Punkte = e.Anzahl ?? 0, Saison = e.Saison }).OrderByDescending(x => x.Punkte).ToListAsync(ct),
            _ => new List<EwigRow>()
        };
    }
}
