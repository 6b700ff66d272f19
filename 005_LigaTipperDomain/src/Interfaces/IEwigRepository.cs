/*
 * Read contract returning EwigRow lists in three forms: Gesamt, Einzel and a top list sized by n.
 */
using LigaTipper.Domain.Entities;

namespace LigaTipper.Domain.Interfaces;

public interface IEwigRepository
{
    Task<List<EwigRow>> GetEwigGesamtAsync(CancellationToken ct = default);
    Task<List<EwigRow>> GetEwigEinzelAsync(CancellationToken ct = default);
    Task<List<EwigRow>> GetEwigTopNAsync(int n, CancellationToken ct = default);
}
