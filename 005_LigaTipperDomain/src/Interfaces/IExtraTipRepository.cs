/*
 * Persistence contract for ExtraTip records: a schema setup step, listing and saving tips, and
 * point totals either keyed by player id or for one player.
 */
using LigaTipper.Domain.Entities;

namespace LigaTipper.Domain.Interfaces;

public interface IExtraTipRepository
{
    Task EnsureSchemaAsync(CancellationToken ct = default);
    Task<List<ExtraTip>> GetAllAsync(CancellationToken ct = default);
    Task SaveAsync(ExtraTip tip, CancellationToken ct = default);
    Task<Dictionary<int, int>> GetAllPunkteAsync(CancellationToken ct = default);
    Task<int> GetPunkteForPlayerAsync(int playerId, CancellationToken ct = default);
}
