/*
 * Maps rows of the Spiels and Spieltags tables to domain Match and MatchdayItem objects, and
 * writes match edits back. Read queries project inside the query, so only the needed columns are
 * fetched. GetMatchByIdAsync and UpdateAsync go through FindAsync, so the update changes a tracked
 * entity that SaveChangesAsync then persists. A match counts as completed in two different ways: a
 * team's history needs both goal columns set, while the current matchday needs home points set.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Repositories;

public class MatchRepository : IMatchRepository
{
    private readonly AppDbContext _db;

    public MatchRepository(AppDbContext db)
    {
        _db = db;
    }

    public async Task<List<Match>> GetMatchdayByIdAsync(int matchday)
    {
        return await _db.Spiels
            .Where(s => s.SpieltagNr == matchday)
            .Select(m => new Match
            {
                MatchId = m.SpielNr,
                MatchdayId = m.SpieltagNr,
                HomeTeam = m.Heimmannschaft,
                AwayTeam = m.Auswärtsmannschaft,
                HomeGoals = m.Heimtore,
                AwayGoals = m.Auswärtstore,
                HomePoints = m.Hpunkte,
                AwayPoints = m.Apunkte
            })
            .ToListAsync();
    }

    public async Task<List<Match>> GetRecentCompletedMatchesForTeamAsync(string teamName)
    {
        // A blank or whitespace name returns an empty list without querying the database.
        if (string.IsNullOrWhiteSpace(teamName))
            return new List<Match>();

        return await _db.Spiels
            .AsNoTracking()
            .Where(s =>
                (s.Heimmannschaft == teamName || s.Auswärtsmannschaft == teamName) &&
                s.Heimtore != null && s.Auswärtstore != null)
            .OrderByDescending(s => s.SpieltagNr)
            .ThenByDescending(s => s.SpielNr)
            .Select(s => new Match
            {
                MatchId = s.SpielNr,
                MatchdayId = s.SpieltagNr,
                HomeTeam = s.Heimmannschaft,
                AwayTeam = s.Auswärtsmannschaft,
                HomeGoals = s.Heimtore,
                AwayGoals = s.Auswärtstore
            })
            .ToListAsync();
    }

    public async Task<Match?> GetMatchByIdAsync(int id)
    {
        var m = await _db.Spiels.FindAsync(id);
        if (m == null) return null;
        return new Match
        {
            MatchId = m.SpielNr,
            MatchdayId = m.SpieltagNr,
            HomeTeam = m.Heimmannschaft,
            AwayTeam = m.Auswärtsmannschaft,
            HomeGoals = m.Heimtore,
            AwayGoals = m.Auswärtstore,
            HomePoints = m.Hpunkte,
            AwayPoints = m.Apunkte
        };
    }

    public async Task UpdateAsync(Match match)
    {
        // An unknown MatchId returns without saving. Every mapped column is overwritten, so null
        // goals or points in match clear the stored values.
        var m = await _db.Spiels.FindAsync(match.MatchId);
        if (m == null) return;
        m.SpieltagNr = match.MatchdayId;
        m.Heimmannschaft = match.HomeTeam;
        m.Auswärtsmannschaft = match.AwayTeam;
        m.Heimtore = match.HomeGoals;
        m.Auswärtstore = match.AwayGoals;
        m.Hpunkte = match.HomePoints;
        m.Apunkte = match.AwayPoints;
        await _db.SaveChangesAsync();
    }

    public async Task<int?> GetCurrentMatchdayAsync()
    {
        // Max matchday among completed matches (Hpunkte != null).
        return await _db.Spiels
            .Where(s => s.Hpunkte != null)
            .MaxAsync(s => s.SpieltagNr);
    }

    public async Task<List<MatchdayItem>> GetAvailableMatchdaysAsync()
    {
        var entries = await _db.Spieltags
            .AsNoTracking()
            .Where(s => !string.IsNullOrEmpty(s.SpieltagNr))
            .Select(s => new { s.SpieltagNr, s.Datum })
            .ToListAsync();

        var items = new List<MatchdayItem>(entries.Count);
        foreach (var e in entries)
        {
            // SpieltagNr is stored as text; values that do not parse as an integer are skipped
            // instead of failing the call.
            if (int.TryParse(e.SpieltagNr, out var md))
            {
                items.Add(new MatchdayItem
                {
                    Matchday = md,
                    DateText = e.Datum?.ToString("dd.MM.yyyy") ?? "n/a"
                });
            }
        }

        // Sorting after parsing gives numeric order (10, 9, 2) instead of the text order (9, 2,
        // 10).
        return items.OrderByDescending(x => x.Matchday).ToList();
    }
}
