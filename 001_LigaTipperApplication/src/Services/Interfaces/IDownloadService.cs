/*
 * Declares cancellable asynchronous operations that each return a string, for one matchday or for
 * the whole season.
 */
namespace LigaTipper.Application.Services.Interfaces;

public interface IDownloadService
{
    Task<string> DownloadResultsAsync(int matchday, CancellationToken ct = default);
    Task<string> DownloadMatchdayXmlAsync(int matchday, CancellationToken ct = default);
    Task<string> DownloadSeasonTipsXmlAsync(CancellationToken ct = default);
}
