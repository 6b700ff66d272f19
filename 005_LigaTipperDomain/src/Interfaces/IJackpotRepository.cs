/*
 * Read contract for big and small jackpot rows and their summed amounts, both returned as double.
 */
using LigaTipper.Domain.Entities;

namespace LigaTipper.Domain.Interfaces;

public interface IJackpotRepository
{
    Task<List<JackpotRow>> GetBigJackpotAsync(CancellationToken ct = default);
    Task<List<JackpotRow>> GetSmallJackpotAsync(CancellationToken ct = default);
    Task<double> GetBigJackpotSumAsync(CancellationToken ct = default);
    Task<double> GetSmallJackpotSumAsync(CancellationToken ct = default);
}
