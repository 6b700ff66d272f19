/*
 * Declares one cancellable operation that computes points for every player on a matchday.
 */
namespace LigaTipper.Application.Services.Interfaces;

public interface IPlayerPointsService
{
    Task CalculatePointsForAllPlayersAsync(int matchDay, CancellationToken ct = default);
}
