/*
 * Declares one cancellable asynchronous operation that updates the current season's records.
 */
namespace LigaTipper.Application.Services.Interfaces;

public interface ISeasonRecordService
{
    Task UpdateCurrentSeasonRecordsAsync(CancellationToken ct = default);
}
