/*
 * Read contract for team name options and TeamStatistic lists split into home, away and overall
 * views.
 */
using LigaTipper.Domain.Entities;

namespace LigaTipper.Domain.Interfaces;

public interface ITeamRepository
{
    Task<List<TeamNameOption>> GetTeamNamesAsync();
    Task<List<TeamStatistic>> GetTeamsHomeAsync();
    Task<List<TeamStatistic>> GetTeamsAwayAsync();
    Task<List<TeamStatistic>> GetTeamsOverallAsync();
}
