/*
 * Maps rows of the Mitspielers table to domain Player objects and back, covering list, lookup,
 * add, update and delete. Reads turn null optional columns into empty strings. Writes copy the
 * Player fields one to one and save at once, so each call is its own unit of work on the shared
 * context.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using LigaTipper.Infrastructure.Models;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Repositories;

public class PlayerRepository : IPlayerRepository
{
    private readonly AppDbContext _db;

    public PlayerRepository(AppDbContext db)
    {
        _db = db;
    }

    public async Task<List<Player>> GetAllAsync()
    {
        return await _db.Mitspielers
            .Select(m => new Player
            {
                Id = m.MitspielerNr,
                Name = m.Mitspielername,
                EMail = m.Email ?? string.Empty,
                FirstAndLastName = m.MitSpielernameLang ?? string.Empty,
                Color = m.Farbe ?? string.Empty,
                Password = m.Pwd ?? string.Empty
            })
            .ToListAsync();
    }

    public async Task<Player?> GetByIdAsync(int id)
    {
        // FindAsync looks up by key and returns an entity the context already tracks without
        // running a query; a missing id yields null.
        var m = await _db.Mitspielers.FindAsync(id);
        if (m == null) return null;
        return new Player
        {
            Id = m.MitspielerNr,
            Name = m.Mitspielername,
            EMail = m.Email ?? string.Empty,
            FirstAndLastName = m.MitSpielernameLang ?? string.Empty,
            Color = m.Farbe ?? string.Empty,
            Password = m.Pwd ?? string.Empty
        };
    }

    public async Task AddAsync(Player player)
    {
        _db.Mitspielers.Add(new Mitspieler
        {
            MitspielerNr = player.Id,
            Mitspielername = player.Name,
            Email = player.EMail,
            MitSpielernameLang = player.FirstAndLastName,
            Farbe = player.Color,
            Pwd = player.Password
        });
        await _db.SaveChangesAsync();
    }

    public async Task UpdateAsync(Player player)
    {
        var m = await _db.Mitspielers.FindAsync(player.Id);
        // An unknown id returns without saving; otherwise every column, including the password, is
        // replaced with the Player values.
        if (m == null) return;
        m.MitspielerNr = player.Id;
        m.Mitspielername = player.Name;
        m.Email = player.EMail;
        m.MitSpielernameLang = player.FirstAndLastName;
        m.Farbe = player.Color;
        m.Pwd = player.Password;
        await _db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        var m = await _db.Mitspielers.FindAsync(id);
        // Deleting an id that does not exist does nothing and saves nothing.
        if (m != null)
        {
            _db.Mitspielers.Remove(m);
            await _db.SaveChangesAsync();
        }
    }
}
