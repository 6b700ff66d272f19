/*
 * Recomputes tip points for every player on a matchday and then refreshes the season records. The
 * service itself only delegates: players come from the player repository, and the tip repository
 * does the recalculation with the injected PointsCalculator. ISeasonRecordService then updates the
 * current season.
 */
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Services;
namespace LigaTipper.Application.Services
{
    public class PlayerPointsService : IPlayerPointsService
    {
        private readonly IPlayerRepository _players;
        private readonly ITipRepository _tips;
        private readonly PointsCalculator _calculator;
        private readonly ISeasonRecordService _seasonRecords;

        public PlayerPointsService(
            IPlayerRepository players,
            ITipRepository tips,
            PointsCalculator calculator,
            ISeasonRecordService seasonRecords)
        {
            _players = players;
            _tips = tips;
            _calculator = calculator;
            _seasonRecords = seasonRecords;
        }

        
        public async Task CalculatePointsForAllPlayersAsync(int matchDay, CancellationToken ct = default)
        {
            var players = await _players.GetAllAsync();
            // Season records are updated only after this recalculation has completed. The token is
            // passed to both calls, while loading the players takes none.
            await _tips.RecalculatePointsForPlayersAsync(matchDay, players, _calculator, ct);

            // Bestenliste aktualisieren
            await _seasonRecords.UpdateCurrentSeasonRecordsAsync(ct);
        }
    }
}
