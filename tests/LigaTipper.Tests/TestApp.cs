/*
 * Builds one application per test: a new SQLite file in the temp folder, the services registered
 * on a ServiceCollection, the schema from DatabaseScript and then the extra-tip columns. The Enter
 * helpers save data the way the entry windows do and then run RecalculateAsync, while
 * StoreTipsAsync only stores. Dispose releases the scope and the provider before deleting the
 * file.
 */
using LigaTipper.Application.Configuration;
using LigaTipper.Application.Services;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Services;
using LigaTipper.Infrastructure.Data;
using LigaTipper.Infrastructure.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LigaTipper.Tests;

/// <summary>
/// A fresh SQLite database built from the shipped script, with the services registered as
/// App.xaml.cs registers them; everything is resolved from one scope, so all share one AppDbContext.
/// </summary>
public sealed class TestApp : IDisposable
{
    private readonly string _dbPath;
    private readonly ServiceProvider _root;
    private readonly IServiceScope _scope;

    private TestApp(string dbPath, ServiceProvider root)
    {
        _dbPath = dbPath;
        _root = root;
        _scope = root.CreateScope();
    }

    public static async Task<TestApp> CreateAsync(Action<IServiceCollection>? configure = null)
    {
        // A new GUID per call keeps tests from sharing a database file.
        var dbPath = Path.Combine(Path.GetTempPath(), $"ligatipper-test-{Guid.NewGuid():N}.db");
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<AppConfig>(config => config.Season = "2026/2027");
        // Pooling=False leaves no pooled connection holding the file open, so File.Delete in
        // Dispose can remove it.
        services.AddDbContext<AppDbContext>(options => options.UseSqlite($"Data Source={dbPath};Pooling=False"));
        services.AddHttpClient("LigaTipperClient");
        services.AddScoped<ICalculateService, CalculateService>();
        services.AddScoped<IMatchdayService, MatchdayService>();
        services.AddScoped<IPlayerPointsService, PlayerPointsService>();
        services.AddScoped<ISeasonRecordService, SeasonRecordService>();
        services.AddScoped<IDownloadService, DownloadService>();
        services.AddScoped<IEwigRepository, EwigRepository>();
        services.AddScoped<IPlayerRepository, PlayerRepository>();
        services.AddScoped<ITipRepository, TipRepository>();
        services.AddScoped<IMatchRepository, MatchRepository>();
        services.AddScoped<ITeamRepository, TeamRepository>();
        services.AddScoped<IJackpotRepository, JackpotRepository>();
        services.AddScoped<IExtraTipRepository, ExtraTipRepository>();
        services.AddScoped<IWinningsRepository, WinningsRepository>();
        // PointsSettings is read once, in its own scope, on first resolution, and is held for the
        // life of the provider, so later changes to the Start table are not seen. The async read
        // is waited on because the factory is synchronous.
        services.AddSingleton(provider =>
        {
            using var scope = provider.CreateScope();
            return scope.ServiceProvider.GetRequiredService<ITipRepository>().GetPointsSettingsAsync().GetAwaiter().GetResult();
        });
        services.AddSingleton<PointsCalculator>();
        // This runs after all registrations, so a test can add to them or replace them.
        configure?.Invoke(services);

        var app = new TestApp(dbPath, services.BuildServiceProvider());
        // The script's schema comes first and the extra-tip columns second, both before any test
        // code runs.
        await DatabaseScript.CreateIfEmptyAsync(app.Db);
        await app.Get<IExtraTipRepository>().EnsureSchemaAsync();
        return app;
    }

    /// <summary>
    /// Tracked entities live in the one shared context, so tests read with AsNoTracking when they
    /// need what the database holds.
    /// </summary>
    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public AppDbContext Db => Get<AppDbContext>();

    /// <summary>
    /// Placeholders like {0} become database parameters instead of text in the SQL.
    /// </summary>
    public Task<int> SqlAsync(string sql, params object[] args) => Db.Database.ExecuteSqlRawAsync(sql, args);

    /// <summary>Adds a player as the settings page stores one.</summary>
    public Task<int> AddPlayerAsync(int id, string name) =>
        SqlAsync("INSERT INTO Mitspieler (MitspielerNr, Mitspielername) VALUES ({0}, {1})", id, name);

    /// <summary>The recalculation that the tip and result windows run after saving.</summary>
    public async Task RecalculateAsync(int matchday)
    {
        // Points come first because the jackpots and prizes rank by them; prize money runs last,
        // after SpecialTippsAsync has refreshed the extra points it counts.
        await Get<IPlayerPointsService>().CalculatePointsForAllPlayersAsync(matchday);
        var calculate = Get<ICalculateService>();
        await calculate.BigJackpotAsync();
        await calculate.SmallJackpotAsync();
        await calculate.SpecialTippsAsync();
        await calculate.PrizeMoneyAsync();
    }

    /// <summary>Enters results as ResultEntryWindow.Save_Click does, then recalculates.</summary>
    public async Task EnterResultsAsync(int matchday, params (int Home, int Away)[] results)
    {
        var repository = Get<IMatchRepository>();
        // Results go to the day's matches in MatchId order, so the first pair fills match 11 on
        // matchday 1; matches past the given results stay as they are.
        var matches = (await repository.GetMatchdayByIdAsync(matchday)).OrderBy(m => m.MatchId).ToList();
        for (var i = 0; i < results.Length; i++)
        {
            matches[i].HomeGoals = results[i].Home;
            matches[i].AwayGoals = results[i].Away;
            (matches[i].HomePoints, matches[i].AwayPoints) = MatchPoints.Calculate(results[i].Home, results[i].Away);
            await repository.UpdateAsync(matches[i]);
        }
        await RecalculateAsync(matchday);
    }

    /// <summary>Stores tips (match, player, goals) without recalculating, as a tip file stores them before its results.</summary>
    public async Task StoreTipsAsync(params (int Match, int Player, int Home, int Away)[] tips)
    {
        var repository = Get<ITipRepository>();
        foreach (var (match, player, home, away) in tips)
            await repository.AddOrUpdateTipAsync(new PlayerTip { MatchId = match, PlayerId = player, HomeGoals = home, AwayGoals = away });
    }

    /// <summary>Enters a player's tips as TipEntryWindow.Save_Click does, then recalculates.</summary>
    public async Task EnterTipsAsync(int playerId, int matchday, params (int? Home, int? Away)[] tips)
    {
        var repository = Get<ITipRepository>();
        for (var i = 0; i < tips.Length; i++)
            await repository.AddOrUpdateTipAsync(new PlayerTip { MatchId = matchday * 10 + i + 1, PlayerId = playerId, HomeGoals = tips[i].Home, AwayGoals = tips[i].Away });
        await RecalculateAsync(matchday);
    }

    public void Dispose()
    {
        // The context goes with the scope and then the provider goes, so the file is closed when
        // it is deleted.
        _scope.Dispose();
        _root.Dispose();
        File.Delete(_dbPath);
    }
}
