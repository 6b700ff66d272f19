/*
 * Starts the WPF application and wires its parts together. The constructor sets up Serilog and
 * builds a generic host whose container holds the SQLite-backed EF context, a named HTTP client,
 * view models, pages, repositories and services. OnStartup starts that host, creates the database
 * schema if needed, loads user settings, applies the theme and shows the main window. It then runs
 * an update check without awaiting it; the check reads a version manifest and may download an
 * archive and hand it to an external updater before shutting down. The constructor must run first,
 * because every other member reads the static AppHost it assigns; OnExit saves settings and stops
 * and disposes the host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Windows;
using LigaTipper.Application.Configuration;
using LigaTipper.Application.Services;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Services;
using LigaTipper.Infrastructure.Data;
using LigaTipper.Infrastructure.Repositories;
using LigaTipper.UI.Navigation;
using LigaTipper.UI.Services;
using LigaTipper.UI.ViewModels;
using LigaTipper.UI.Views;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using Syncfusion.Licensing;

namespace LigaTipper.UI
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The null! initializer only silences nullable warnings; the real value is set in the
        /// constructor, before OnStartup or OnExit can run.
        /// </summary>
        public static IHost AppHost { get; private set; } = null!;
        /// <summary>
        /// Set only after the database steps in OnStartup succeed, so it stays null when startup
        /// fails.
        /// </summary>
        public static UserSettingsStore UserSettings { get; private set; } = null!;

        public App()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            // The logger exists before the host is built so UseSerilog and the fatal log in
            // OnStartup have sinks. Files roll daily, 14 are kept, and each is capped at
            // 1073741824 bytes (1 GiB).
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File("Logs/ligatipper-.log", outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14, fileSizeLimitBytes: 1073741824)
                .CreateLogger();

            AppHost = Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureAppConfiguration((context, config) =>
                {
                    // Settings are read from the executable's folder rather than the working
                    // directory, so a launch from a shortcut still finds them. A missing
                    // appsettings.json is allowed, but then the connection string check below
                    // throws unless another configuration source supplies it.
                    config.SetBasePath(AppContext.BaseDirectory);
                    config.AddJsonFile("appsettings.json", optional: true);
                })
                .ConfigureServices((context, services) =>
                {
                    // The bound AppConfig is read later through IOptions, for example for
                    // UpdateServerUrl in the update check.
                    services.Configure<AppConfig>(context.Configuration.GetSection("AppConfig"));
                    // A missing string throws inside Build, in the constructor, so the startup
                    // try/catch in OnStartup never sees it.
                    var connStr = context.Configuration.GetConnectionString("Default")
                                  ?? throw new InvalidOperationException("Der Connection String 'Default' fehlt in der Konfiguration.");
                    var connectionStringBuilder = new SqliteConnectionStringBuilder(connStr);
                    var dataSource = connectionStringBuilder.DataSource;
                    // Only file databases are rewritten; an empty data source, Mode=Memory or
                    // ":memory:" is left as it is.
                    if (!string.IsNullOrWhiteSpace(dataSource)
                        && connectionStringBuilder.Mode != SqliteOpenMode.Memory
                        && !string.Equals(dataSource, ":memory:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Relative paths resolve against the executable folder, so "Data/liga.db"
                        // with the executable in C:\App becomes C:\App\Data\liga.db. Rooted paths
                        // are only normalised, which removes ".." segments.
                        connectionStringBuilder.DataSource = Path.IsPathRooted(dataSource)
                            ? Path.GetFullPath(dataSource)
                            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, dataSource));
                    }

                    // The rewritten string is used, so every context opens the same absolute file.
                    services.AddDbContext<AppDbContext>(options => options.UseSqlite(connectionStringBuilder.ToString()));

                    // Pooled connections are recycled after 2 minutes and closed after 30 seconds
                    // idle. At most 8 connections are kept per server, only TLS 1.2 or 1.3 is
                    // negotiated, and the handler chain is rebuilt every 5 minutes.
                    services.AddHttpClient("LigaTipperClient")
                        .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
                        {
                            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
                            MaxConnectionsPerServer = 8,
                            SslOptions =
                            {
                                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                            }
                        })
                        .SetHandlerLifetime(TimeSpan.FromMinutes(5));

                    // Transient registrations give each resolution a new instance, so pages and
                    // view models keep no state between navigations.
                    services.AddTransient<MainViewModel>();
                    services.AddTransient<HomeViewModel>();
                    services.AddTransient<TableViewModel>();
                    services.AddTransient<TipViewModel>();
                    services.AddTransient<SettingsViewModel>();
                    services.AddTransient<StatisticViewModel>();
                    services.AddTransient<JackpotViewModel>();
                    services.AddTransient<RecordsViewModel>();
                    services.AddTransient<StandingViewModel>();
                    services.AddTransient<PrintReportService>();

                    services.AddTransient<HomePage>();
                    services.AddTransient<TablePage>();
                    services.AddTransient<TipPage>();
                    services.AddTransient<TipEntryWindow>();
                    services.AddTransient<ResultEntryWindow>();
                    services.AddTransient<SettingsPage>();
                    services.AddTransient<StatisticPage>();
                    services.AddTransient<JackpotPage>();
                    services.AddTransient<ExtraTipsPage>();
                    services.AddTransient<RecordsPage>();
                    services.AddTransient<StandingPage>();

                    // TeamRepository is registered both directly and behind ITeamRepository, so
                    // one scope can hold two separate instances. Scoped repositories share the
                    // scope's AppDbContext, which AddDbContext registers as scoped.
                    services.AddScoped<TeamRepository>();
                    services.AddSingleton<INavigationService, NavigationService>();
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
                    // The stored point values, read once the database exists (first resolved after start).
                    services.AddSingleton(provider =>
                    {
                        // A temporary scope is needed because a scoped repository cannot be taken
                        // from the root provider. The blocking wait happens on first resolution,
                        // for example when PointsCalculator is built, and the value is then fixed
                        // for the run.
                        using var scope = provider.CreateScope();
                        return scope.ServiceProvider.GetRequiredService<ITipRepository>().GetPointsSettingsAsync().GetAwaiter().GetResult();
                    });
                    services.AddSingleton<PointsCalculator>();

                    // A singleton, so the window shown at startup is the same instance every later
                    // resolution returns.
                    services.AddSingleton<MainWindow>();
                })
                .Build();
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                // Failures from here until the window is shown all reach the catch below.
                await AppHost.StartAsync();
                using (var scope = AppHost.Services.CreateScope())
                {
                    // A new database file has no tables yet; it is created from the shipped script.
                    await DatabaseScript.CreateIfEmptyAsync(scope.ServiceProvider.GetRequiredService<AppDbContext>());
                    // This must follow the script step, because it needs the database file to
                    // exist.
                    await scope.ServiceProvider.GetRequiredService<IExtraTipRepository>().EnsureSchemaAsync();
                }

                // Read after the host has started because it uses the host's configuration; the
                // theme depends on the loaded values.
                UserSettings = UserSettingsStore.Load(AppHost.Services.GetRequiredService<IConfiguration>(), Log.Logger);
                ThemeManager.ApplyTheme(UserSettings.ColorScheme, UserSettings.UseBackgroundGradient);
                AppHost.Services.GetRequiredService<MainWindow>().Show();
                // Not awaited, so the window stays responsive; the method logs its own exceptions.
                _ = CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Anwendungsstart fehlgeschlagen");
                MessageBox.Show(
                    $"LigaTipper konnte nicht gestartet werden.\n\n{ex.Message}\n\nWeitere Details stehen in der Logdatei im Ordner 'Logs'.",
                    "LigaTipper – Startfehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Exit code -1; OnExit still runs with UserSettings possibly null.
                System.Windows.Application.Current.Shutdown(-1);
            }
        }

        private static async Task CheckForUpdatesAsync()
        {
            try
            {
                // The 15-second timeout applies separately to the manifest request and to the
                // archive download.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                bool isSpecialUpdate;
                using (var scope = AppHost.Services.CreateScope())
                {
                    var players = await scope.ServiceProvider.GetRequiredService<IPlayerRepository>().GetAllAsync();
                    // The special manifest is chosen when any stored player's e-mail, trimmed and
                    // compared case-insensitively, equals the fixed address.
                    isSpecialUpdate = players.Any(player => string.Equals(player.EMail.Trim(), "owner@mail.example", StringComparison.OrdinalIgnoreCase));
                }
                var manifestName = isSpecialUpdate ? "Version_4SE.xml" : "Version_4.xml";
                var manifestUri = new Uri($"{AppHost.Services.GetRequiredService<IOptions<AppConfig>>().Value.UpdateServerUrl}/Download/{manifestName}");
                var document = XDocument.Parse(await client.GetStringAsync(manifestUri));
                var version = document.Root?.Element("Version") ?? throw new InvalidDataException("Versionsangabe fehlt.");
                var latest = new Version(int.Parse(version.Element("Major")?.Value ?? throw new InvalidDataException()), int.Parse(version.Element("Minor")?.Value ?? throw new InvalidDataException()), int.Parse(version.Element("Build")?.Value ?? throw new InvalidDataException()), int.Parse(version.Element("Revision")?.Value ?? "0"));
                var installed = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
                // An equal or older manifest version ends the check silently.
                if (latest <= installed) return;
                var fileName = document.Root?.Element("File")?.Element("FileName")?.Value;
                // Only a bare archive name passes: "Setup.zip" is accepted, while "sub/x.zip" or
                // "../x.zip" fails because GetFileName returns something else.
                if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName || !fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ungültiger Update-Dateiname.");
                var result = MessageBox.Show($"Version {latest} ist verfügbar (installiert: {installed}).\nMöchtest du das Update jetzt installieren?\n\nDie Anwendung wird dafür geschlossen und anschließend neu gestartet.", "LigaTipper-Update", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result != MessageBoxResult.Yes) return;
                // A GUID name keeps repeated downloads from colliding in the temp folder.
                var archivePath = Path.Combine(Path.GetTempPath(), $"LigaTipper-{Guid.NewGuid():N}.zip");
                // The relative name replaces the manifest's last segment, so
                // ".../Download/Version_4.xml" plus "Setup.zip" gives ".../Download/Setup.zip".
                var fileUri = new Uri(manifestUri, Uri.EscapeDataString(fileName));
                var archive = await client.GetByteArrayAsync(fileUri);
                await File.WriteAllBytesAsync(archivePath, archive);
                var appPath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? throw new InvalidOperationException("Anwendungspfad konnte nicht ermittelt werden.");
                var updaterPath = Path.Combine(AppContext.BaseDirectory, "LigaTipper.Updater.exe");
                if (!File.Exists(updaterPath)) throw new FileNotFoundException("Der Updater fehlt. Bitte installiere das Update manuell.", updaterPath);
                // With UseShellExecute, the "runas" verb asks for elevation. If the user declines,
                // Process.Start throws Win32Exception; the catch logs it and the app keeps
                // running. The updater receives this process id, the archive and the executable
                // path.
                Process.Start(new ProcessStartInfo(updaterPath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory,
                    ArgumentList =
                    {
                        "--pid", Environment.ProcessId.ToString(),
                        "--zip", archivePath,
                        "--app", appPath
                    }
                });
                // Reached only after the updater started; OnExit then saves settings and stops the
                // host.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Any failure in the check is only a warning, so the running application is
                // unaffected.
                Log.Warning(ex, "Updateprüfung fehlgeschlagen");
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The null-conditional call covers a startup that failed before the settings were
            // loaded.
            UserSettings?.Save();
            // Waited for here: the dispatcher shuts down after OnExit returns, so a continuation
            // would never run.
            AppHost.StopAsync().GetAwaiter().GetResult();
            // Dispose comes after StopAsync, so hosted services stop before the container releases
            // its services.
            AppHost.Dispose();
            // Called last, so the Exit event fires only after settings are saved and the host is
            // disposed.
            base.OnExit(e);
        }
    }
}
