/*
 * Stores match results for one matchday and builds a summary of the current matchday, its dates
 * and its jackpot balances. UpdateMatchdayAsync maps a matchday number to a fixed range of match
 * ids. It copies the goals from the supplied results, derives points through MatchPoints and saves
 * each match through the match repository. GetCurrentMatchdayInfoAsync combines several sources:
 * the current matchday from the match repository, the first Starts row and the Spieltags dates
 * from the context, and the paid sums from the jackpot repository.
 */
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Services;
using LigaTipper.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Application.Services
{
    public class MatchdayService : IMatchdayService
    {
        private readonly AppDbContext _db;
        private readonly IMatchRepository _matchRepository;
        private readonly IJackpotRepository _jackpotRepository;
        /// <summary>
        /// Number of matches read per matchday, using the ids matchDay * 10 + 1 through matchDay *
        /// 10 + 9.
        /// </summary>
        private readonly int NumberMatchesPerMatchday = 9;

        public MatchdayService(AppDbContext db, IMatchRepository matchRepository, IJackpotRepository jackpotRepository)
        {
            // Only the context is null-checked; the repositories are stored as given.
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _matchRepository = matchRepository;
            _jackpotRepository = jackpotRepository;
        }

        public async Task UpdateMatchdayAsync(int matchDay, List<Match> results)
        {
            // Matchday 3 visits ids 31 to 39. An id is skipped and left unchanged if it has no
            // stored match or no entry in results.
            for (int i = 1; i <= NumberMatchesPerMatchday; i++)
            {
                int matchId = (matchDay * 10) + i;
                var match = await _matchRepository.GetMatchByIdAsync(matchId);
                if (match != null)
                {
                    var result = results.FirstOrDefault(m => m.MatchId == matchId);
                    if (result != null)
                    {
                        // Points are derived only when both goals are known. A result with either
                        // side missing clears any stored goals and points for that match.
                        if (result.HomeGoals.HasValue && result.AwayGoals.HasValue)
                        {
                            var (homePoint, awayPoint) = MatchPoints.Calculate(result.HomeGoals, result.AwayGoals);
                            match.HomeGoals = result.HomeGoals;
                            match.AwayGoals = result.AwayGoals;
                            match.HomePoints = homePoint;
                            match.AwayPoints = awayPoint;
                        }
                        else
                        {
                            match.HomeGoals = null;
                            match.AwayGoals = null;
                            match.HomePoints = null;
                            match.AwayPoints = null;
                        }
                        await _matchRepository.UpdateAsync(match);
                    }


                }
            }
        }

        /// <summary>
        /// Dates come from Spieltags rows whose SpieltagNr text equals the matchday number. Each
        /// jackpot is the share of its season total accrued over current + 1 matchdays, minus what
        /// has been paid out.
        /// </summary>
        public async Task<MatchdayInfo> GetCurrentMatchdayInfoAsync(CancellationToken ct = default)
        {
            // Cancellation is checked once at the start; the current-matchday lookup receives no
            // token.
            ct.ThrowIfCancellationRequested();

            // If there is no current matchday, 0 is used, so the next matchday becomes 1.
            int current = await _matchRepository.GetCurrentMatchdayAsync() ?? 0;

            // Only the first Starts row is read, with no ordering. Without one, both jackpots are
            // 0, SelectedMatchday is 1 and both enabled flags are false.
            var start = await _db.Starts
                .AsNoTracking()
                .FirstOrDefaultAsync(ct);

            DateTime? currentDate = null;
            DateTime? nextDate = null;

            // SpieltagNr is compared as text, for example "5" for matchday 5. A missing row leaves
            // the date null.
            var matchday = await _db.Spieltags
                .Where(s => s.SpieltagNr == string.Format("{0}", current))
                .FirstOrDefaultAsync(ct);
            if (matchday is not null)
            {
                currentDate = matchday.Datum;
            }

            matchday = await _db.Spieltags
                .Where(s => s.SpieltagNr == string.Format("{0}", current + 1))
                .FirstOrDefaultAsync(ct);
            if (matchday is not null)
            {
                nextDate = matchday.Datum;
            }

            // Summen sollten synchron berechnet werden, da sie auf dem gleichen Kontext basieren
            double bigJackpotPaid = await _jackpotRepository.GetBigJackpotSumAsync(ct);
            double smallJackpotPaid = await _jackpotRepository.GetSmallJackpotSumAsync(ct);

            // Integer division spreads the season jackpot over 34 matchdays. For example, Jackpot
            // 340 and current 5 give 10 per matchday and 60 accrued, and with 25 paid a balance of
            // 35.
            int? bigJackpotPerMatchday = start?.Jackpot / 34;
            int? bigJackpotAccrued = bigJackpotPerMatchday * (current + 1);
            // Convert.ToInt32 rounds the double difference to the nearest integer, with halves
            // going to the even value.
            int bigJackpot = bigJackpotAccrued.HasValue ? Convert.ToInt32(bigJackpotAccrued.Value - bigJackpotPaid) : 0;

            int? smallJackpotPerMatchday = start?.Tagesjackpot / 34;
            int? smallJackpotAccrued = smallJackpotPerMatchday * (current + 1);
            int smallJackpot = smallJackpotAccrued.HasValue ? Convert.ToInt32(smallJackpotAccrued.Value - smallJackpotPaid) : 0;

            // From current 34 on, one matchday share is taken back, so at matchday 34 the accrual
            // stays at 34 shares instead of 35.
            if ((current + 1) > 34)
            {
                bigJackpot = bigJackpot - Convert.ToInt32(start?.Jackpot / 34);
                smallJackpot = smallJackpot - Convert.ToInt32(start?.Tagesjackpot / 34);
            }

            return new MatchdayInfo
            {
                SelectedMatchday = start?.Tip ?? 1,
                CurrentMatchday = current,
                NextMatchday = current + 1,
                Date = currentDate,
                NextMatchDayDate = nextDate,
                BigJackpot = bigJackpot,
                SmallJackpot = smallJackpot,
                IsBigJackpotEnabled = start?.Jackpot > 0,
                IsSmallJackpotEnabled = start?.Tagesjackpot > 0
            };
        }
    }

}
