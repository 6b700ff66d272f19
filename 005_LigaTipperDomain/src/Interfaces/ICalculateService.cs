using LigaTipper.Domain.Services;

namespace LigaTipper.Domain.Interfaces;

public interface ICalculateService
{
    /// <summary>
    /// Exposes the PointsCalculator, whose settings decide the points.
    /// </summary>
    PointsCalculator Calculator { get; }
    System.Threading.Tasks.Task BigJackpotAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task SmallJackpotAsync(System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task SpecialTippsAsync(System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Same as the overload above, but for one named player.
    /// </summary>
    System.Threading.Tasks.Task SpecialTippsAsync(string mitspieler, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task PrizeMoneyAsync(System.Threading.CancellationToken ct = default);
}
