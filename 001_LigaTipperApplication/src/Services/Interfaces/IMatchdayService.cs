/*
 * Declares operations to update a matchday from a list of matches and to fetch the current
 * matchday info.
 */
using LigaTipper.Domain.Entities;

namespace LigaTipper.Application.Services.Interfaces;

public interface IMatchdayService
{
    Task UpdateMatchdayAsync(int matchDay, List<Match> results);
    Task<MatchdayInfo> GetCurrentMatchdayInfoAsync(CancellationToken ct = default);
}
