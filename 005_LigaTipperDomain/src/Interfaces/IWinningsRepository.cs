/*
 * Read contract returning every WinningsRow.
 */
using LigaTipper.Domain.Entities;

namespace LigaTipper.Domain.Interfaces;

public interface IWinningsRepository
{
    Task<List<WinningsRow>> GetAllAsync(CancellationToken ct = default);
}
