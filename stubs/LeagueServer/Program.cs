// Stands in for the league data server (results, matchday XML, season tips) that DownloadService
// fetches from, and for the update server that App.CheckForUpdatesAsync asks for Version_4.xml or
// Version_4SE.xml and the .zip archive they name. Start: dotnet run --project stubs/LeagueServer -- <datafolder> <port>
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

if (args.Length != 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("Aufruf: LeagueServer <Datenordner> <Port>");
    return 1;
}

using var server = new LigaTipper.Stubs.LeagueServer(args[0], port);
Console.WriteLine($"Ligaserver-Ersatz auf http://127.0.0.1:{port} mit Daten aus {Path.GetFullPath(args[0])} (Strg+C beendet)");
await server.Serving;
return 0;

namespace LigaTipper.Stubs
{
    /// <summary>
    /// Answers from the files of its data folder on 127.0.0.1:
    /// GET /ltlogic.aspx?GetResult=N&amp;FileName=F takes the .dat file holding "Spieltag=N" and keeps it as
    /// /Temp/F, or answers the no-results text; GET /spieltage/NN_Spieltag.xml and /spieltage/Saison.xml
    /// give those files; GET /Download/Version_4.xml, /Download/Version_4SE.xml and /Download/NAME.zip
    /// (no folder part) give the update files; anything else is 404.
    /// </summary>
    public sealed class LeagueServer : IDisposable
    {
        public const string NoResults = "Die Ergebnisse konnten nicht ermittelt werden";

        private static readonly Regex XmlName = new(@"^(\d+_Spieltag|Saison)\.xml$");

        private readonly string _dataFolder;
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, byte[]> _tempFiles = new();

        public LeagueServer(string dataFolder, int port)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Serving = ServeAsync();
        }

        /// <summary>Runs until the server is disposed.</summary>
        public Task Serving { get; }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                using var response = context.Response;
                var (status, body) = Answer(context.Request);
                response.StatusCode = status;
                await response.OutputStream.WriteAsync(body);
            }
        }

        private (int Status, byte[] Body) Answer(HttpListenerRequest request)
        {
            var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
            if (request.HttpMethod != "GET")
                return (404, []);

            if (path == "/ltlogic.aspx")
            {
                var fileName = request.QueryString["FileName"];
                var results = int.TryParse(request.QueryString["GetResult"], out var matchday) && !string.IsNullOrEmpty(fileName)
                    ? Directory.GetFiles(_dataFolder, "*.dat").FirstOrDefault(file => File.ReadLines(file).Any(line => line.Trim() == $"Spieltag={matchday}"))
                    : null;
                if (results == null)
                    return (200, Encoding.UTF8.GetBytes(NoResults));
                _tempFiles[fileName!] = File.ReadAllBytes(results);
                return (200, Encoding.UTF8.GetBytes("OK"));
            }

            if (path.StartsWith("/Temp/") && _tempFiles.TryGetValue(path["/Temp/".Length..], out var held))
                return (200, held);

            if (path.StartsWith("/spieltage/") && XmlName.IsMatch(path["/spieltage/".Length..]))
            {
                var file = Path.Combine(_dataFolder, path["/spieltage/".Length..]);
                if (File.Exists(file))
                    return (200, File.ReadAllBytes(file));
            }

            if (path.StartsWith("/Download/") && IsUpdateFile(path["/Download/".Length..]))
            {
                var file = Path.Combine(_dataFolder, path["/Download/".Length..]);
                if (File.Exists(file))
                    return (200, File.ReadAllBytes(file));
            }

            return (404, []);
        }

        private static bool IsUpdateFile(string name) =>
            name is "Version_4.xml" or "Version_4SE.xml"
            || (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(name) == name && !name.Contains('\\'));

        public void Dispose() => _listener.Close();
    }
}
