/*
 * Turns every Preisgeld row into a WinningsRow holding the player name and an amount. A missing
 * amount becomes 0, so callers get plain integers.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Repositories;

/// <summary>
/// Reads Preisgeld (winnings total per player) from AppDbContext. Read-only.
/// </summary>
public class WinningsRepository : IWinningsRepository
{
    private readonly AppDbContext _db;

    public WinningsRepository(AppDbContext db)
    {
        _db = db;
    }

    public async Task<List<WinningsRow>> GetAllAsync(CancellationToken ct = default)
    {
        // AsNoTracking skips change tracking because the rows are only returned, and the
        // projection makes the SQL read just two columns. A row whose Geld is null yields Geld 0.
        // There is no OrderBy, so the list comes back in database order, and an empty table gives
        // an empty list.
        return await _db.Preisgelds
            .AsNoTracking()
            .Select(p => new WinningsRow
            {
                Mitspieler = p.Mitspieler,
                Geld = p.Geld ?? 0
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }
}
