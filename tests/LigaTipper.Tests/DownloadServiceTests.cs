/*
 * Tests DownloadService end to end over loopback HTTP. Each test writes the file it expects into a
 * fresh temporary folder that is handed to LeagueServer, and builds a TestApp whose
 * LeagueServerUrl points at the port picked in the constructor. It then calls one download method
 * and checks the returned path under the app's Temp folder and the contents of that file. Results
 * stored as Ergebnisse3.dat are expected back as Spieltag3.dat, while the XML files keep their
 * names. xUnit creates a new instance for each test, so every test gets its own folder, port and
 * server, and Dispose removes the server and the folder afterwards.
 */
using System.Net;
using System.Net.Sockets;
using LigaTipper.Application.Configuration;
using LigaTipper.Application.Services;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LigaTipper.Tests;

/// <summary>The web import, the result import and the season tips from the web: DownloadService against the league server stand-in on 127.0.0.1.</summary>
public sealed class DownloadServiceTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp path, so
    /// tests running side by side do not share server files.
    /// </summary>
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("ligatipper-server-").FullName;
    private readonly int _port;
    private readonly LeagueServer _server;

    public DownloadServiceTests()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped straight away, because
        // only its number is needed for LeagueServer and the app's URL.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new LeagueServer(_dataFolder, _port);
    }

    /// <summary>
    /// Only LeagueServerUrl is changed in AppConfig, so the app's downloads go to this instance's
    /// server and port.
    /// </summary>
    private Task<TestApp> CreateAppAsync() =>
        TestApp.CreateAsync(services => services.Configure<AppConfig>(config => config.LeagueServerUrl = $"http://127.0.0.1:{_port}"));

    [Fact]
    public async Task ResultsOfAMatchday_ArriveAsSpieltagDat()
    {
        var results = "[Spieltag]\r\nSpieltag=3\r\n[Ergebnisse]\r\n1=2-1\r\n2=0-0\r\n";
        File.WriteAllText(Path.Combine(_dataFolder, "Ergebnisse3.dat"), results);
        using var app = await CreateAppAsync();

        var path = await app.Get<IDownloadService>().DownloadResultsAsync(3);

        // The file lands in Temp beneath the app's base directory and is renamed Spieltag3.dat,
        // not Ergebnisse3.dat. The second assert checks that its text comes through unchanged.
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Spieltag3.dat"), path);
        Assert.Equal(results, File.ReadAllText(path!));
    }

    [Fact]
    public async Task ResultsTheServerDoesNotHave_GiveNull()
    {
        File.WriteAllText(Path.Combine(_dataFolder, "Ergebnisse3.dat"), "[Spieltag]\r\nSpieltag=3\r\n[Ergebnisse]\r\n1=2-1\r\n");
        using var app = await CreateAppAsync();

        // The server holds only matchday 3, so asking for matchday 4 must give null instead of a
        // path.
        Assert.Null(await app.Get<IDownloadService>().DownloadResultsAsync(4));
    }

    [Fact]
    public async Task MatchdayXml_IsDownloadedAndReadAsMatchesAndTips()
    {
        // The matchday is padded to two digits in the file name, so 05_Spieltag.xml belongs to the
        // call with 5.
        File.WriteAllText(Path.Combine(_dataFolder, "05_Spieltag.xml"), """
            <?xml version="1.0" encoding="utf-8"?>
            <Spieltag>
              <Spiel><Saison>2026/2027</Saison><SpieltagNr>5</SpieltagNr><SpielNr>51</SpielNr><Heimmannschaft>Hamburg</Heimmannschaft><Auswärtsmannschaft>Bremen</Auswärtsmannschaft><Heimtore>2</Heimtore><Auswärtstore>1</Auswärtstore><HPunkte>3</HPunkte><APunkte>0</APunkte></Spiel>
              <Tipps><Saison>2026/2027</Saison><SpieltagNr>5</SpieltagNr><SpielNr>51</SpielNr><Mitspielername>Anna</Mitspielername><MitspielerNr>1</MitspielerNr><Heimtore>1</Heimtore><Auswärtstore>0</Auswärtstore><Punkte>2</Punkte></Tipps>
            </Spieltag>
            """);
        using var app = await CreateAppAsync();

        var path = await app.Get<IDownloadService>().DownloadMatchdayXmlAsync(5);

        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "05_Spieltag.xml"), path);
        // The downloaded file is read back through XmlDeserializer. The Spiel element must map to
        // one match, with SpielNr 51 as MatchId and SpieltagNr 5 as MatchdayId. The Tipps element
        // must map to one tip, with MitspielerNr 1 as PlayerId.
        var spieltag = XmlDeserializer.DeserializeFromFile(path!);
        var match = Assert.Single(XmlDeserializer.MapToDomainMatches(spieltag));
        Assert.Equal((51, 5, "Hamburg", "Bremen", 2, 1, 3, 0), (match.MatchId, match.MatchdayId, match.HomeTeam, match.AwayTeam, match.HomeGoals, match.AwayGoals, match.HomePoints, match.AwayPoints));
        var tip = Assert.Single(XmlDeserializer.MapToDomainTips(spieltag));
        Assert.Equal((51, 1, 1, 0, 2), (tip.MatchId, tip.PlayerId, tip.HomeGoals, tip.AwayGoals, tip.Points));
    }

    [Fact]
    public async Task SeasonTipsXml_IsDownloaded()
    {
        var seasonTips = "<Zusatztipps><Zusatztipps><Saison>2026/2027</Saison><MitspielerNr>1</MitspielerNr><Meister>Hamburg</Meister></Zusatztipps></Zusatztipps>";
        File.WriteAllText(Path.Combine(_dataFolder, "Saison.xml"), seasonTips);
        using var app = await CreateAppAsync();

        // Season tips take no matchday and arrive under their server name, Saison.xml.
        var path = await app.Get<IDownloadService>().DownloadSeasonTipsXmlAsync();

        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Saison.xml"), path);
        Assert.Equal(seasonTips, File.ReadAllText(path!));
    }

    public void Dispose()
    {
        _server.Dispose();
        // The delete is recursive because the folder still holds the files the test wrote.
        Directory.Delete(_dataFolder, true);
    }
}
