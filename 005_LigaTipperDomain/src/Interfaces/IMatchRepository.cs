/*
 * Match data contract: lookup by id with a nullable result, a matchday's matches, a team's recent
 * completed matches, the matchday list, updates and a nullable current matchday.
 */
using LigaTipper.Domain.Entities;

namespace LigaTipper.Domain.Interfaces;

public interface IMatchRepository
{
    Task<Match?> GetMatchByIdAsync(int id);
    Task<List<Match>> GetMatchdayByIdAsync(int matchday);
    Task<List<Match>> GetRecentCompletedMatchesForTeamAsync(string teamName);
    Task<List<MatchdayItem>> GetAvailableMatchdaysAsync();
    Task UpdateAsync(Match match);
    Task<int?> GetCurrentMatchdayAsync();
}
