/*
 * Create, read, update and delete contract for Player records, where lookup by id may return null.
 */
using LigaTipper.Domain.Entities;

namespace LigaTipper.Domain.Interfaces;

public interface IPlayerRepository
{
    Task<List<Player>> GetAllAsync();
    Task<Player?> GetByIdAsync(int id);
    Task AddAsync(Player player);
    Task UpdateAsync(Player player);
    Task DeleteAsync(int id);
}
