/*
 * Contract for storing tips and deriving points from them. Per-matchday calls take a nullable
 * player id, and scoring calls receive a PointsCalculator from the caller instead of holding one;
 * GetPointsSettingsAsync supplies settings from which such a calculator can be built.
 */
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Services;

namespace LigaTipper.Domain.Interfaces;

public interface ITipRepository
{
    Task<List<PlayerTip>> GetTipsForPlayerAsync(int? playerId, int matchDay, CancellationToken ct = default);
    Task AddOrUpdateTipAsync(PlayerTip tip, CancellationToken ct = default);
    Task DeleteTipsForPlayerAsync(int? playerId, int matchDay, CancellationToken ct = default);
    /// <summary>
    /// Scores a supplied tip list for one player, whereas RecalculatePointsForPlayersAsync covers a
    /// whole player list for one matchday.
    /// </summary>
    Task CalculatePointsForPlayerAsync(int matchDay, int? playerId, List<PlayerTip> tips, PointsCalculator calculator, CancellationToken ct = default);
    Task RecalculatePointsForPlayersAsync(int matchDay, IReadOnlyList<Player> players, PointsCalculator calculator, CancellationToken ct = default);
    Task<List<PlayerTip>> GetAllTipsForPlayerAsync(int? playerId, CancellationToken ct = default);
    Task<int> GetTotalPointsForPlayerAsync(int? playerId, CancellationToken ct = default);
    Task<PlayerRankingStats> GetRankingStatsForPlayerAsync(int? playerId, CancellationToken ct = default);
    Task<PointsSettings> GetPointsSettingsAsync(CancellationToken ct = default);
}
