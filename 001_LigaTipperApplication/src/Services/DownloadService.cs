/*
 * Fetches league data files over HTTP and saves them in a Temp folder under the application's base
 * directory, returning the local path or null on any failure. Results are fetched in two steps: a
 * call to the server's ltlogic.aspx page asks it to write that matchday's results into a uniquely
 * named remote file, which is then streamed down from the server's Temp path. The two XML
 * downloads fetch fixed paths under spieltage directly. All requests go through a freshly
 * configured named HttpClient and one of two retry loops. The file loop writes to a ".tmp" sibling
 * and moves it over the target only after the copy completes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LigaTipper.Application.Configuration;
using LigaTipper.Application.Services.Interfaces;

namespace LigaTipper.Application.Services
{
    /// <summary>
    /// Downloads matchday result files from the league server and stores them in the application's Temp folder.
    /// </summary>
    public class DownloadService : IDownloadService
    {
        /// <summary>
        /// Supplies a named client on each download call, so header and version settings are
        /// applied to each instance separately.
        /// </summary>
        private readonly IHttpClientFactory _httpFactory;
        private readonly ILogger<DownloadService> _logger;
        /// <summary>
        /// Taken from LeagueServerUrl and concatenated as is in front of each request path.
        /// </summary>
        private readonly string? _serverUrl;

        /// <summary>
        /// Attempt limit shared by both retry loops, so each request is tried at most five times.
        /// </summary>
        private const int MaxRetries = 5;
        /// <summary>
        /// Used only by the file download loop; the plain GET loop computes its own delays.
        /// </summary>
        private static readonly TimeSpan InitialRetryDelay = TimeSpan.FromSeconds(1);

        public DownloadService(IHttpClientFactory httpFactory, ILogger<DownloadService> logger, IOptions<AppConfig> options)
        {
            // The options value is read once here, so a later change to the configured URL does
            // not reach this instance.
            _serverUrl = options.Value.LeagueServerUrl;
            _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Download the matchday results file for the supplied matchday.
        /// Saves the file to the application's Temp folder and returns the local file path.
        /// </summary>
        public async Task<string?> DownloadResultsAsync(int matchday, CancellationToken ct = default)
        {
            // Matchday 0 is rejected here, while the XML download accepts it.
            if (matchday <= 0) throw new ArgumentOutOfRangeException(nameof(matchday));

            try
            {
                // app-level Temp folder
                var appTemp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? Environment.CurrentDirectory, "Temp");
                // Does nothing if the folder already exists, so calling it on every download is
                // harmless.
                Directory.CreateDirectory(appTemp);

                // Build the request URL for the server. Use a sanitized username to construct the remote filename
                // but save locally with a deterministic name based only on matchday.
                var username = SanitizeFileName(Environment.UserName.Replace(" ", "_"));
                // The "N" format gives 32 hex digits without dashes, so each call asks for a new
                // remote name and parallel requests from the same user do not collide.
                var remoteFileName = $"{Guid.NewGuid():N}_{username}.txt";

                // This request only asks the server to produce the file named in FileName; the
                // file itself is fetched from remoteUri afterwards.
                var url = $"{_serverUrl}/ltlogic.aspx?GetResult={matchday}&FileName={remoteFileName}";

                var remoteUri = $"{_serverUrl}/Temp/{remoteFileName}";
                // The local name depends only on the matchday, so a new download replaces any
                // earlier file for that matchday.
                var localFile = Path.Combine(appTemp, $"Spieltag{matchday}.dat");

                var client = CreateConfiguredClient();

                _logger.LogInformation("Requesting ltlogic url: {Url}", url);
                using (var resp = await GetAsyncWithRetries(client, url, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        _logger.LogWarning("ltlogic request failed: {StatusCode}", resp.StatusCode);
                        var body = await ReadResponseContentSafeAsync(resp, ct).ConfigureAwait(false);
                        _logger.LogError("ltlogic request failed: {StatusCode} {ReasonPhrase}. Body: {Body}", (int)resp.StatusCode, resp.ReasonPhrase ?? string.Empty, body);
                        return null;
                    }
                    // A success status can still carry the server's no-results text, so the body
                    // is searched case-insensitively before trying to fetch the file.
                    var respText = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    if (respText.Contains("Die Ergebnisse konnten nicht ermittelt werden", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning("Server returned no-results for matchday {Matchday}", matchday);
                        return null;
                    }
                }

                _logger.LogInformation("Downloading result file from {Remote} to {Local}", remoteUri, localFile);

                // Stream the file to disk (with retries)
                await DownloadToFileWithRetries(client, remoteUri, localFile, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

                _logger.LogInformation("Download completed: {Local}", localFile);
                return localFile;
            }
            catch (OperationCanceledException)
            {
                // HttpClient timeouts surface as TaskCanceledException, a subtype, so they also
                // end up here and are logged as a cancellation.
                _logger.LogWarning("Download cancelled for matchday {Matchday}", matchday);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading matchday {Matchday}", matchday);
                return null;
            }
        }

        /// <summary>
        /// Download the matchday XML file from the public site (spieltage/{matchday}_Spieltag.xml)
        /// and save it to the app Temp folder. Returns the local file path or null on failure.
        /// </summary>
        public async Task<string?> DownloadMatchdayXmlAsync(int matchday, CancellationToken ct = default)
        {
            // Zero is allowed; together with the "00" format below, 0 maps to "00_Spieltag.xml".
            if (matchday < 0) throw new ArgumentOutOfRangeException(nameof(matchday));

            try
            {
                var appTemp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? Environment.CurrentDirectory, "Temp");
                Directory.CreateDirectory(appTemp);

                // The "00" format pads to at least two digits: 3 becomes "03_Spieltag.xml" and 12
                // stays "12_Spieltag.xml"; three-digit values are not cut.
                var fileName = $"{matchday:00}_Spieltag.xml";
                var remoteUri = $"{_serverUrl}/spieltage/{fileName}";
                var localFile = Path.Combine(appTemp, fileName);

                var client = CreateConfiguredClient();

                _logger.LogInformation("Requesting matchday xml: {Url}", remoteUri);
                await DownloadToFileWithRetries(client, remoteUri, localFile, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                _logger.LogInformation("Matchday xml saved to {Local}", localFile);
                return localFile;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Download of matchday xml cancelled for {Matchday}", matchday);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading matchday xml for {Matchday}", matchday);
                return null;
            }
        }

        /// <summary>
        /// Download the season-level tips XML file (Saison.xml) from the public site and save it to the app Temp folder.
        /// Returns the local file path or null on failure.
        /// </summary>
        public async Task<string?> DownloadSeasonTipsXmlAsync(CancellationToken ct = default)
        {
            try
            {
                var appTemp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? Environment.CurrentDirectory, "Temp");
                Directory.CreateDirectory(appTemp);

                // A fixed name, so every call overwrites the previously saved season file.
                var fileName = "Saison.xml";
                var remoteUri = $"{_serverUrl}/spieltage/{fileName}";
                var localFile = Path.Combine(appTemp, fileName);

                var client = CreateConfiguredClient();
                
                _logger.LogInformation("Downloading season tips XML from {Url}", remoteUri);
                await DownloadToFileWithRetries(client, remoteUri, localFile, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

                return localFile;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Download of season tips XML cancelled");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading season tips XML");
                return null;
            }
        }

        private HttpClient CreateConfiguredClient()
        {
            // A new HttpClient is requested each time, so the User-Agent added below is added once
            // per instance and does not pile up.
            var client = _httpFactory.CreateClient("LigaTipperClient");
            client.DefaultRequestHeaders.UserAgent.ParseAdd("LigaTipper/1.0");
            client.DefaultRequestVersion = HttpVersion.Version11;
            // Exact policy keeps requests on HTTP/1.1 with no upgrade or fallback to another
            // version.
            client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
            return client;
        }

        /// <summary>
        /// Retries only on HttpRequestException, which EnsureSuccessStatusCode also throws for
        /// non-2xx answers, so error statuses are retried too. Waits are 2^attempt seconds: 2, 4, 8
        /// and 16 after attempts one to four, about 30 seconds in all. On the fifth attempt the
        /// exception is not caught and reaches the caller.
        /// </summary>
        public async Task<HttpResponseMessage> GetAsyncWithRetries(HttpClient client, string url, HttpCompletionOption option, CancellationToken ct)
        {
            int attempts = MaxRetries;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                // A request message can be sent only once, so each attempt builds a new one.
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.ConnectionClose = true; // reduce connection reuse problems behind proxies

                try
                {
                    var resp = await client.SendAsync(req, option, ct).ConfigureAwait(false);
                    resp.EnsureSuccessStatusCode();
                    return resp;
                }
                catch (HttpRequestException hrex) when (attempt < attempts)
                {
                    _logger.LogWarning(hrex, "Transient HttpRequestException for {Url} (attempt {Attempt}/{Attempts}). Retrying...", url, attempt, attempts);
                    // Cancellation during the wait throws OperationCanceledException, which ends
                    // the loop immediately.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct).ConfigureAwait(false);
                    continue;
                }
            }

            // Each pass either returns or, on the last attempt, lets the exception escape, so this
            // line is reached only if MaxRetries is below 1.
            throw new InvalidOperationException("Unreachable");
        }

        /// <summary>
        /// Streams the body into localFile + ".tmp" and moves it into place only after a complete
        /// copy, so localFile holds either the earlier file or a fully written new one. Only errors
        /// that IsTransient accepts are retried, with waits of 1, 2, 4 and 8 seconds, doubling and
        /// capped at 60. Any other error deletes the temp file and is rethrown at once.
        /// </summary>
        private async Task DownloadToFileWithRetries(HttpClient client, string url, string localFile, HttpCompletionOption option, CancellationToken ct)
        {
            int attempts = MaxRetries;
            TimeSpan delay = InitialRetryDelay;
            var tmpFile = localFile + ".tmp";

            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                // remove any stale tmp file before each attempt
                try
                {
                    // A leftover temp file from an earlier failed run is removed first; if removal
                    // fails, FileMode.Create below truncates it anyway.
                    if (File.Exists(tmpFile)) File.Delete(tmpFile);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to delete existing temp file {Tmp}", tmpFile);
                }

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.ConnectionClose = true;

                try
                {
                    using var resp = await client.SendAsync(req, option, ct).ConfigureAwait(false);
                    resp.EnsureSuccessStatusCode();

                    await using var contentStream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    // 81920-byte buffers and async I/O stream large files without loading them
                    // into memory; the inner block disposes the file before the move.
                    await using (var fileStream = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
                    {
                        await contentStream.CopyToAsync(fileStream, bufferSize: 81920, cancellationToken: ct).ConfigureAwait(false);
                        await fileStream.FlushAsync(ct).ConfigureAwait(false);
                    }

                    // Move temp to final destination
                    if (File.Exists(localFile))
                    {
                        // File.Move without overwrite throws if the target exists, so the old file
                        // is removed first; if that removal fails, the Move throws and goes
                        // through the handlers below.
                        try { File.Delete(localFile); } catch { }
                    }

                    File.Move(tmpFile, localFile);
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (IsTransient(ex) && attempt < attempts)
                {
                    _logger.LogWarning(ex, "Transient error downloading {Url} (attempt {Attempt}/{Attempts}). Retrying in {Delay}s", url, attempt, attempts, delay.TotalSeconds);
                    try
                    {
                        if (File.Exists(tmpFile)) File.Delete(tmpFile);
                    }
                    catch { }

                    await Task.Delay(delay, ct).ConfigureAwait(false);
                    delay = TimeSpan.FromSeconds(Math.Min(60, delay.TotalSeconds * 2));
                    continue;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to download {Url} on attempt {Attempt}/{Attempts}", url, attempt, attempts);
                    try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
                    throw;
                }
            }

            // Like the other loop, this is reached only if MaxRetries is below 1, because the last
            // attempt always returns or throws.
            throw new IOException($"Failed to download {url} after {attempts} attempts.");
        }

        /// <summary>
        /// Walks the whole InnerException chain, since socket and TLS errors usually arrive wrapped
        /// in HttpRequestException or IOException. Any matching link marks the error transient.
        /// </summary>
        private static bool IsTransient(Exception ex)
        {
            for (Exception? e = ex; e != null; e = e.InnerException)
            {
                if (e is SocketException so)
                {
                    // Only reset, timed-out and network-down socket errors count; refused
                    // connections or failed host lookups are treated as permanent.
                    if (so.SocketErrorCode == SocketError.ConnectionReset || so.SocketErrorCode == SocketError.TimedOut || so.SocketErrorCode == SocketError.NetworkDown)
                        return true;
                }

                if (e is IOException ioex)
                {
                    var msg = ioex.Message ?? string.Empty;
                    // The same closed-connection message is matched in English and German, because
                    // IOException text depends on the system language.
                    if (msg.IndexOf("connection was closed", StringComparison.OrdinalIgnoreCase) >= 0
                        || msg.IndexOf("Eine vorhandene Verbindung wurde vom Remotehost geschlossen", StringComparison.OrdinalIgnoreCase) >= 0
                        || msg.IndexOf("An existing connection was forcibly closed", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }

                // Failed TLS handshakes are retried like dropped connections.
                if (e is AuthenticationException)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a response body into log text that never throws: null content or an empty body
        /// gives an empty string, and anything over maxLen characters is cut. For example, a
        /// 5000-character body keeps its first 4096 characters plus the truncation marker.
        /// </summary>
        private async Task<string> ReadResponseContentSafeAsync(HttpResponseMessage resp, CancellationToken ct = default, int maxLen = 4096)
        {
            try
            {
                if (resp.Content == null) return string.Empty;
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(body)) return string.Empty;
                if (body.Length <= maxLen) return body;
                return body.Substring(0, maxLen) + "... [truncated]";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read response content");
                // A read failure is returned as text so that logging the original error still goes
                // ahead.
                return "(failed to read content: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// Keeps only \w characters (Unicode letters, digits, underscore), dashes and dots. For
        /// example, the caller turns "a b(c)" into "a_b(c)" and this turns it into "a_bc". If
        /// nothing survives, "user" is used.
        /// </summary>
        private static string SanitizeFileName(string? input)
        {
            if (string.IsNullOrEmpty(input)) return "user";
            // Allow only letters, digits, dash, underscore and dot
            var cleaned = Regex.Replace(input, @"[^\w\-.]", string.Empty);
            return string.IsNullOrEmpty(cleaned) ? "user" : cleaned;
        }
    }
}
