/*
 * Reads team names and league-table statistics from the database through Entity Framework Core.
 * Team names come from the internet-name table when it yields any usable rows, and otherwise from
 * the base team table, whose stored name then fills both fields. Home, away and overall statistics
 * group match rows by team, sum points and goals, and count wins, draws and losses from the points
 * value of 3, 1 or 0. All three statistics queries go through one shared ordering and are
 * materialized only at their final ToListAsync.
 */
using Microsoft.EntityFrameworkCore;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Infrastructure.Data;

namespace LigaTipper.Infrastructure.Repositories;

public class TeamRepository : ITeamRepository
{
    private readonly AppDbContext _db;

    /// <summary>
    /// Every query in this class runs against this one injected context.
    /// </summary>
    public TeamRepository(AppDbContext db)
    {
        _db = db;
    }

    public async Task<List<TeamNameOption>> GetTeamNamesAsync()
    {
        // A row is kept only if both its internal and display names are non-null and non-empty.
        // Distinct then collapses duplicate name pairs before sorting by display name.
        var teams = await _db.MannschaftenInternets
            .AsNoTracking()
            .Where(team => team.Mannschaftname != null
                && team.Mannschaftname != string.Empty
                && team.MannschaftsnameInternet != null
                && team.MannschaftsnameInternet != string.Empty)
            .Select(team => new TeamNameOption
            {
                InternalName = team.Mannschaftname,
                DisplayName = team.MannschaftsnameInternet
            })
            .Distinct()
            .OrderBy(team => team.DisplayName)
            .ToListAsync();

        // An empty result here, whether the table is empty or no row passes the filter, triggers
        // the fallback query below.
        if (teams.Count > 0)
        {
            return teams;
        }

        // In the fallback, the stored team name serves as both the internal and the display name,
        // so the two values are always equal.
        return await _db.Mannschaftens
            .AsNoTracking()
            .Where(team => team.Mannschaftsname != null && team.Mannschaftsname != string.Empty)
            .Select(team => new TeamNameOption
            {
                InternalName = team.Mannschaftsname,
                DisplayName = team.Mannschaftsname
            })
            .Distinct()
            .OrderBy(team => team.DisplayName)
            .ToListAsync();
    }

    public Task<List<TeamStatistic>> GetTeamsHomeAsync()
    {
        return GetTeamStatsAsync(true);
    }

    public Task<List<TeamStatistic>> GetTeamsAwayAsync()
    {
        return GetTeamStatsAsync(false);
    }

    /// <summary>
    /// These two groupings, unlike GetTeamStatsAsync, do not filter out null or empty team names,
    /// so such a name forms a group of its own.
    /// </summary>
    public async Task<List<TeamStatistic>> GetTeamsOverallAsync()
    {
        // Perform a single DB round-trip: compute home and away aggregates separately
        // and combine them into overall statistics to avoid two separate queries.
        var homeCollection = _db.Spiels
            .GroupBy(s => s.Heimmannschaft)
            .Select(g => new
            {
                Mannschaft = g.Key,
                Punkte = g.Sum(x => x.Hpunkte ?? 0),
                Tore = g.Sum(x => x.Heimtore ?? 0),
                Gegentore = g.Sum(x => x.Auswärtstore ?? 0),
                Siege = g.Count(x => x.Hpunkte == 3),
                Unentschieden = g.Count(x => x.Hpunkte == 1),
                Niederlagen = g.Count(x => x.Hpunkte == 0)
            });

        var awayCollection = _db.Spiels
            .GroupBy(s => s.Auswärtsmannschaft)
            .Select(g => new
            {
                Mannschaft = g.Key,
                Punkte = g.Sum(x => x.Apunkte ?? 0),
                Tore = g.Sum(x => x.Auswärtstore ?? 0),
                Gegentore = g.Sum(x => x.Heimtore ?? 0),
                Siege = g.Count(x => x.Apunkte == 3),
                Unentschieden = g.Count(x => x.Apunkte == 1),
                Niederlagen = g.Count(x => x.Apunkte == 0)
            });

        // Each team contributes at most one home row and one away row, which are summed here. In
        // this result Heimtore means goals scored and Auswärtstore means goals conceded. For
        // example, home 10:4 and away 6:8 give Heimtore 16, Auswärtstore 12 and Diff 4.
        var combined = homeCollection.Concat(awayCollection)
            .GroupBy(x => x.Mannschaft)
            .Select(g => new TeamStatistic
            {
                Mannschaftsname = g.Key,
                Punkte = g.Sum(x => x.Punkte),
                Heimtore = g.Sum(x => x.Tore),
                Auswärtstore = g.Sum(x => x.Gegentore),
                Diff = g.Sum(x => x.Tore - x.Gegentore),
                Sieg = g.Sum(x => x.Siege),
                Unent = g.Sum(x => x.Unentschieden),
                Verloren = g.Sum(x => x.Niederlagen)
            });

        return await OrderQuery(combined).ToListAsync();
    }

    /// <summary>
    /// Matches whose points are null add 0 to the points but are not counted as a win, draw or
    /// loss. In both branches Heimtore and Auswärtstore keep the goals of the home and away side,
    /// while Diff is taken from the grouped team's view. HPunkte is set only for home and APunkte
    /// only for away.
    /// </summary>
    private async Task<List<TeamStatistic>> GetTeamStatsAsync(bool isHome)
    {
        IQueryable<TeamStatistic> query;

        if (isHome)
        {
            query = _db.Spiels
                .Where(s => s.Heimmannschaft != null && s.Heimmannschaft != string.Empty)
                .GroupBy(s => s.Heimmannschaft)
                .Select(g => new TeamStatistic
                {
                    Mannschaftsname = g.Key,
                    Punkte = g.Sum(x => x.Hpunkte ?? 0),
                    HPunkte = g.Sum(x => x.Hpunkte ?? 0),
                    Diff = g.Sum(x => (x.Heimtore ?? 0) - (x.Auswärtstore ?? 0)),
                    Heimtore = g.Sum(x => x.Heimtore ?? 0),
                    Auswärtstore = g.Sum(x => x.Auswärtstore ?? 0),
                    Sieg = g.Count(x => x.Hpunkte == 3),
                    Unent = g.Count(x => x.Hpunkte == 1),
                    Verloren = g.Count(x => x.Hpunkte == 0)
                });
        }
        else
        {
            query = _db.Spiels
                .Where(s => s.Auswärtsmannschaft != null && s.Auswärtsmannschaft != string.Empty)
                .GroupBy(s => s.Auswärtsmannschaft)
                .Select(g => new TeamStatistic
                {
                    Mannschaftsname = g.Key,
                    Punkte = g.Sum(x => x.Apunkte ?? 0),
                    APunkte = g.Sum(x => x.Apunkte ?? 0),
                    Diff = g.Sum(x => (x.Auswärtstore ?? 0) - (x.Heimtore ?? 0)),
                    Heimtore = g.Sum(x => x.Heimtore ?? 0),
                    Auswärtstore = g.Sum(x => x.Auswärtstore ?? 0),
                    Sieg = g.Count(x => x.Apunkte == 3),
                    Unent = g.Count(x => x.Apunkte == 1),
                    Verloren = g.Count(x => x.Apunkte == 0)
                });
        }

        return await OrderQuery(query).ToListAsync();
    }

    /// <summary>
    /// The sort is by points, then goal difference, then the sum of both goal columns, all
    /// descending. Ascending team name breaks any remaining tie, so the order is fully determined.
    /// </summary>
    private static IOrderedQueryable<TeamStatistic> OrderQuery(IQueryable<TeamStatistic> query)
    {
        return query
            .OrderByDescending(t => t.Punkte)
            .ThenByDescending(t => t.Diff)
            .ThenByDescending(t => t.Heimtore + t.Auswärtstore)
            .ThenBy(t => t.Mannschaftsname);
    }
}
