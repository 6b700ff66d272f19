using Microsoft.EntityFrameworkCore;

namespace LigaTipper.Infrastructure.Data;

/// <summary>
/// Creates the database from the shipped script (Data/LigaTipper.sql next to the app) while it
/// has no tables yet. A database that already has tables is left as it is.
/// </summary>
public static class DatabaseScript
{
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "Data", "LigaTipper.sql");

    public static async Task CreateIfEmptyAsync(AppDbContext db, string? scriptPath = null, CancellationToken ct = default)
    {
        await db.Database.OpenConnectionAsync(ct);
        try
        {
            await using var cmd = db.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table';";
            if (Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) > 0)
                return;

            cmd.CommandText = await File.ReadAllTextAsync(scriptPath ?? DefaultPath, ct);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            await db.Database.CloseConnectionAsync();
        }
    }
}
