/*
 * Service contract exposing the PointsCalculator in use and asynchronous jackpot, special-tip and
 * prize-money operations, with a SpecialTippsAsync overload for one Mitspieler.
 */
using LigaTipper.Domain.Services;

namespace LigaTipper.Domain.Interfaces;

public interface ICalculateService
{
    PointsCalculator Calculator { get; }
    Task BigJackpotAsync(CancellationToken ct = default);
    Task SmallJackpotAsync(CancellationToken ct = default);
    Task SpecialTippsAsync(CancellationToken ct = default);
    Task SpecialTippsAsync(string mitspieler, CancellationToken ct = default);
    Task PrizeMoneyAsync(CancellationToken ct = default);
}
