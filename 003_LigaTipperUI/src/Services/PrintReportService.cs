/*
 * Builds PDF reports for the tipping league and writes them to disk: tip sheets per matchday, the
 * current and total standings, winnings, statistics and extra tips. Each public export method
 * loads its data from the repositories or the statistics view model and turns it into string rows.
 * The tip sheets go through AddTipsGrid, and every other report goes through ExportRanking and
 * AddGrid. All of them end in Save, which writes the PDF to the given path, or to a numbered file
 * name if that path is held open, and then opens the written file with the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LigaTipper.Domain.Entities;
using LigaTipper.Domain.Interfaces;
using LigaTipper.UI.ViewModels;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Grid;
using Syncfusion.Drawing;

namespace LigaTipper.UI.Services;

public sealed class PrintReportService
{
    /// <summary>
    /// The repositories and the statistics view model are only read here; each export method
    /// fetches fresh data on every call.
    /// </summary>
    private readonly IPlayerRepository _players;
    private readonly IMatchRepository _matches;
    private readonly ITipRepository _tips;
    private readonly IExtraTipRepository _extraTips;
    private readonly ITeamRepository _teams;
    private readonly IJackpotRepository _jackpots;
    private readonly IWinningsRepository _winnings;
    private readonly StatisticViewModel _statistics;

    public PrintReportService(IPlayerRepository players, IMatchRepository matches, ITipRepository tips, IExtraTipRepository extraTips, ITeamRepository teams, IJackpotRepository jackpots, IWinningsRepository winnings, StatisticViewModel statistics)
    {
        _players = players;
        _matches = matches;
        _tips = tips;
        _extraTips = extraTips;
        _teams = teams;
        _jackpots = jackpots;
        _winnings = winnings;
        _statistics = statistics;
    }

    public async Task ExportCurrentTipsAsync(string path)
    {
        // A null current matchday is mapped to 0 so that "none" and a non-positive number both
        // fail the same check below.
        var matchday = await _matches.GetCurrentMatchdayAsync() ?? 0;
        if (matchday <= 0)
        {
            throw new InvalidOperationException("Es wurde kein aktueller Spieltag gefunden.");
        }

        await ExportTipsAsync(path, new[] { matchday });
    }

    public async Task ExportTipsForMatchdayAsync(string path, int matchday)
    {
        if (matchday <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(matchday));
        }

        await ExportTipsAsync(path, new[] { matchday });
    }

    /// <summary>
    /// Applies the same check as ExportCurrentTipsAsync but returns the number instead of
    /// exporting.
    /// </summary>
    public async Task<int> GetCurrentMatchdayNumberAsync()
    {
        var matchday = await _matches.GetCurrentMatchdayAsync() ?? 0;
        if (matchday <= 0)
        {
            throw new InvalidOperationException("Es wurde kein aktueller Spieltag gefunden.");
        }

        return matchday;
    }

    public async Task ExportAllTipsAsync(string path)
    {
        // Duplicate matchday numbers are removed and the rest sorted, so each matchday gets its
        // own pages once, in ascending order.
        var days = (await _matches.GetAvailableMatchdaysAsync()).Select(x => x.Matchday).Distinct().OrderBy(x => x).ToArray();
        if (days.Length == 0)
        {
            throw new InvalidOperationException("Es wurden keine Spieltage gefunden.");
        }

        await ExportTipsAsync(path, days);
    }

    /// <summary>
    /// All requested matchdays go into one landscape document, each starting on a new page.
    /// </summary>
    private async Task ExportTipsAsync(string path, IReadOnlyList<int> days)
    {
        // Player order is fixed once here, so columns keep the same order on every matchday.
        var players = (await _players.GetAllAsync()).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        using var document = CreateDocument(true);

        foreach (var day in days)
        {
            var matches = (await _matches.GetMatchdayByIdAsync(day)).OrderBy(x => x.MatchId).ToList();
            // Tips for all players of the day are requested concurrently. The results are then
            // flattened into one lookup keyed by player and match, and a duplicate key makes
            // ToDictionary throw.
            var tipSets = await Task.WhenAll(players.Select(async player => await _tips.GetTipsForPlayerAsync(player.Id, day)));
            var tipMap = tipSets.SelectMany(x => x).ToDictionary(x => (x.PlayerId, x.MatchId));

            // A page holds up to 22 players as two stacked grids of 11. For 23 players a day gets
            // two pages, and the second page has a single grid with one player.
            foreach (var playerGroup in players.Chunk(22))
            {
                var page = document.Pages.Add();
                DrawTitle(page, $"{day}. Spieltag", 17);
                // Grid tops are 65 and then 305 points, 240 apart. A grid of 11 players must fit
                // in that height to avoid overlapping the next one.
                var top = 65f;
                foreach (var group in playerGroup.Chunk(11))
                {
                    // Each row has 6 match cells (home, dash, away, home goals, dash, away goals)
                    // followed by 4 cells per player (tip home, dash, tip away, points). This
                    // gives 6 + 4 × group size cells, which AddTipsGrid expects exactly.
                    var rows = matches.Select(match => new List<string>
                    {
                        match.HomeTeam ?? "",
                        "-",
                        match.AwayTeam ?? "",
                        match.HomeGoals?.ToString() ?? "",
                        "-",
                        match.AwayGoals?.ToString() ?? ""
                    }.Concat(group.SelectMany(player =>
                    {
                        // A player without a tip for a match gets empty cells here and counts as 0
                        // points in the totals.
                        tipMap.TryGetValue((player.Id.GetValueOrDefault(), match.MatchId.GetValueOrDefault()), out var tip);
                        return new[]
                        {
                            tip?.HomeGoals?.ToString() ?? "",
                            "-",
                            tip?.AwayGoals?.ToString() ?? "",
                            tip?.Points?.ToString() ?? ""
                        };
                    })).ToArray()).ToList();

                    var totals = group.Select(player => matches.Sum(match =>
                    {
                        tipMap.TryGetValue((player.Id.GetValueOrDefault(), match.MatchId.GetValueOrDefault()), out var tip);
                        return tip?.Points ?? 0;
                    })).ToArray();

                    AddTipsGrid(page, group.Select(x => x.Name ?? "").ToArray(), rows, totals, top);
                    top += 240f;
                }
            }
        }

        Save(document, path);
    }

    /// <summary>
    /// Only points from the current matchday are summed. If no current matchday exists, day 0 is
    /// queried and used in the title.
    /// </summary>
    public async Task ExportCurrentStandingAsync(string path)
    {
        var day = await _matches.GetCurrentMatchdayAsync() ?? 0;
        var players = await _players.GetAllAsync();
        var values = new List<(string Name, int Points)>();
        foreach (var player in players)
        {
            var tips = await _tips.GetTipsForPlayerAsync(player.Id, day);
            values.Add((player.Name ?? "", tips.Sum(t => t.Points ?? 0)));
        }

        // Highest points come first; equal points are ordered by name with the default string
        // comparer.
        var ordered = values.OrderByDescending(x => x.Points).ThenBy(x => x.Name).ToList();
        await ExportRanking(path, $"Aktueller Punktestand am {day}. Spieltag", new[] { "Platz", "Name", "Punkte" },
            ordered.Select((x, i) => new[] { Rank(ordered, i, x.Points), x.Name, x.Points.ToString() }).ToList(), false, 11);
    }

    public async Task ExportTotalStandingAsync(string path)
    {
        var players = await _players.GetAllAsync();
        // Extra-tip points come as a lookup by player id; a player without an entry gets 0 from
        // TryGetValue.
        var extras = await _extraTips.GetAllPunkteAsync();
        var rows = new List<(string Name, int Tips, int Extras)>();
        foreach (var player in players)
        {
            var t = await _tips.GetTotalPointsForPlayerAsync(player.Id);
            extras.TryGetValue(player.Id.GetValueOrDefault(), out var e);
            rows.Add((player.Name ?? "", t, e));
        }
        var ordered = rows.OrderByDescending(x => x.Tips + x.Extras).ThenBy(x => x.Name).ToList();
        // Tied players share one rank number, computed on the combined total of matchday and extra
        // points.
        await ExportRanking(path, "Gesamtpunktestand", new[] { "Platz", "Name", "Gesamt", "Spieltage", "Zusatztipps" },
            ordered.Select((x, i) => new[] { Rank(ordered.Select(r => (r.Name, r.Tips + r.Extras)).ToList(), i, x.Tips + x.Extras), x.Name, (x.Tips + x.Extras).ToString(), x.Tips.ToString(), x.Extras.ToString() }).ToList(), false, 11);
    }

    public async Task ExportWinningsAsync(string path)
    {
        var players = await _players.GetAllAsync();
        var tipPrizes = await _winnings.GetAllAsync();
        var big = await _jackpots.GetBigJackpotAsync();
        var small = await _jackpots.GetSmallJackpotAsync();
        var rows = players.Select(p =>
        {
            var name = p.Name ?? "";
            // Winnings are matched to players by name, ignoring case in the current culture, not
            // by id. Entries whose name matches no player are never shown.
            var tips = tipPrizes.Where(x => string.Equals(x.Mitspieler, name, StringComparison.CurrentCultureIgnoreCase)).Sum(x => x.Geld);
            var jp = big.Where(x => string.Equals(x.Mitspieler, name, StringComparison.CurrentCultureIgnoreCase)).Sum(x => x.Geld);
            var sjp = small.Where(x => string.Equals(x.Mitspieler, name, StringComparison.CurrentCultureIgnoreCase)).Sum(x => x.Geld);
            return (Name: name, Total: tips + jp + sjp, TipValue: tips, JackpotValue: jp, SmallJackpotValue: sjp);
        }).OrderByDescending(x => x.Total).ThenBy(x => x.Name).ToList();

        // Ranks here are plain positions, so equal totals still get consecutive numbers, unlike
        // Rank.
        await ExportRanking(path, "Gewinnübersicht", new[] { "Platz", "Name", "Gewinn", "Tipps", "Jackpot", "Tagesjackpot" },
            rows.Select((x, i) => new[] { (i + 1) + ".", x.Name, Money(x.Total), Money(x.TipValue), Money(x.JackpotValue), Money(x.SmallJackpotValue) }).ToList(), true, 11);
    }

    public async Task ExportStatisticsAsync(string path)
    {
        // The view model is reloaded first so OverviewRows reflects current data; its row order is
        // used as is.
        await _statistics.LoadAsync();
        var rows = _statistics.OverviewRows.Select(x => new[] { x.Name, x.HighestDay.ToString(), x.LowestDay.ToString(), x.PointsPerDay.ToString("F2", CultureInfo.CurrentCulture), x.PointsPerMatch.ToString("F2", CultureInfo.CurrentCulture), x.CorrectTendencies.ToString(), x.HitRate.ToString("P2", CultureInfo.CurrentCulture), x.Five.ToString(), x.Three.ToString(), x.Two.ToString(), x.One.ToString() }).ToList();
        await ExportRanking(path, "Statistik", new[] { "Name", "Höchste Punktzahl", "Niedrigste Punktzahl", "Punkte pro Tag", "Punkte pro Spiel", "Richtige Tendenzen", "Trefferquote", "5er", "3er", "2er", "1er" }, rows, true, 8);
    }

    public async Task ExportExtraTipsAsync(string path)
    {
        var players = await _players.GetAllAsync();
        var tips = await _extraTips.GetAllAsync();
        var teams = await _teams.GetTeamNamesAsync();
        // Team internal names are mapped case-insensitively to display names. If an internal name
        // occurs twice, the first display name wins.
        var displayNames = teams.GroupBy(x => x.InternalName, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().DisplayName, StringComparer.CurrentCultureIgnoreCase);
        // Unknown team names are printed unchanged, and a missing pick prints empty.
        string PrintTeam(string? n) => n is null ? "" : displayNames.TryGetValue(n, out var value) ? value : n;
        // One extra-tip record per player is expected; a second record for the same PlayerId makes
        // ToDictionary throw.
        var byPlayer = tips.ToDictionary(x => x.PlayerId);
        var rows = players.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).Select(player =>
        {
            byPlayer.TryGetValue(player.Id.GetValueOrDefault(), out var t);
            return new[] { player.Name ?? "", PrintTeam(t?.Champion), PrintTeam(t?.Place2), PrintTeam(t?.Place3), PrintTeam(t?.Place4), PrintTeam(t?.Place5), PrintTeam(t?.Relegated1), PrintTeam(t?.Relegated2), PrintTeam(t?.Relegated3), PrintTeam(t?.CupWinner), (t?.TotalPoints ?? 0).ToString() };
        }).ToList();
        await ExportRanking(path, "Zusatztipps", new[] { "Name", "Meister", "Platz 2", "Platz 3", "Platz 4", "Platz 5", "Absteiger", "Absteiger", "Absteiger", "Pokal", "Punkte" }, rows, true, 8);
    }

    /// <summary>
    /// Expects rows sorted by descending points. A row whose points already occur earlier gets an
    /// empty rank, so points 10, 10, 8 show "1.", "" and "3.".
    /// </summary>
    private static string Rank(IReadOnlyList<(string Name, int Points)> ordered, int index, int points)
        => ordered.Take(index).Any(x => x.Points == points) ? "" : (index + 1) + ".";

    /// <summary>
    /// Builds a one-page document with a title and a single grid. The work is synchronous, and the
    /// awaited completed task only satisfies the async signature.
    /// </summary>
    private static async Task ExportRanking(string path, string title, string[] headers, List<string[]> rows, bool landscape = false, float fontSize = 11)
    {
        using var document = CreateDocument(landscape);
        var page = document.Pages.Add();
        // Landscape reports use a 17-point title and portrait reports a 21-point one.
        DrawTitle(page, title, landscape ? 17 : 21);
        AddGrid(page, headers, rows, fontSize);
        Save(document, path);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Every report uses A4 with a 24-point margin on all sides; only the orientation varies.
    /// </summary>
    private static PdfDocument CreateDocument(bool landscape)
    {
        var document = new PdfDocument
        {
            PageSettings =
            {
                Size = PdfPageSize.A4,
                Orientation = landscape ? PdfPageOrientation.Landscape : PdfPageOrientation.Portrait,
                Margins = { All = 24 }
            }
        };
        return document;
    }

    private static void DrawTitle(PdfPage page, string title, float size)
    {
        var font = new PdfStandardFont(PdfFontFamily.Helvetica, size, PdfFontStyle.Bold);
        // The title box starts 22 points down and is inset 24 points on each side of the client
        // width. Its height is the font size plus 22, so a 17-point title gets a 39-point box.
        var bounds = new RectangleF(24, 22, page.GetClientSize().Width - 48, size + 22);
        page.Graphics.DrawString(title, font, PdfBrushes.Black, bounds, new PdfStringFormat(PdfTextAlignment.Center, PdfVerticalAlignment.Middle));
    }

    /// <summary>
    /// Every row is drawn with as many cells as there are headers. Short rows are padded with empty
    /// strings and extra values are ignored.
    /// </summary>
    private static void AddGrid(PdfPage page, string[] headers, List<string[]> rows, float fontSize)
    {
        var grid = new PdfGrid();
        grid.Columns.Add(headers.Length);
        grid.Headers.Add(1);
        for (var i = 0; i < headers.Length; i++) grid.Headers[0].Cells[i].Value = headers[i];
        foreach (var row in rows)
        {
            var gridRow = grid.Rows.Add();
            for (var i = 0; i < headers.Length; i++) gridRow.Cells[i].Value = i < row.Length ? row[i] : "";
        }
        grid.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, fontSize);
        grid.Headers.ApplyStyle(new PdfGridCellStyle
        {
            Font = new PdfStandardFont(PdfFontFamily.Helvetica, fontSize, PdfFontStyle.Bold),
            BackgroundBrush = new PdfSolidBrush(new PdfColor(225, 230, 236)),
            TextBrush = PdfBrushes.Black,
            StringFormat = new PdfStringFormat(PdfTextAlignment.Center, PdfVerticalAlignment.Middle)
        });
        foreach (PdfGridRow row in grid.Rows)
            foreach (PdfGridCell cell in row.Cells)
                cell.Style.StringFormat = new PdfStringFormat(PdfTextAlignment.Center, PdfVerticalAlignment.Middle);
        // The grid starts below the title band. For an 11-point font the top is 22 + 11 + 26 = 59,
        // and the available height is the client height minus 83.
        grid.Draw(page.Graphics, new RectangleF(24, 22 + fontSize + 26, page.GetClientSize().Width - 48, page.GetClientSize().Height - (22 + fontSize + 50)));
    }

    /// <summary>
    /// Draws one block of the tip sheet at the given top. The layout is 6 match columns plus 4
    /// columns per player, so 11 players give 50 columns.
    /// </summary>
    private static void AddTipsGrid(PdfPage page, string[] players, List<string[]> rows, int[] totals, float top)
    {
        var columns = 6 + (players.Length * 4);
        var grid = new PdfGrid();
        grid.Columns.Add(columns);
        grid.Headers.Add(1);
        var header = grid.Headers[0];
        header.Cells[0].Value = "Begegnung";
        header.Cells[0].ColumnSpan = 3;
        header.Cells[3].Value = "Erg.";
        header.Cells[3].ColumnSpan = 3;
        for (var i = 0; i < players.Length; i++)
        {
            var col = 6 + (i * 4);
            header.Cells[col].Value = players[i];
            header.Cells[col].ColumnSpan = 4;
        }
        // The fixed widths sum to 224 for the match part plus 49 per player. For 11 players that
        // is 763 points, which must fit the landscape client width.
        grid.Columns[0].Width = 90;
        grid.Columns[1].Width = 8;
        grid.Columns[2].Width = 90;
        grid.Columns[3].Width = 14;
        grid.Columns[4].Width = 8;
        grid.Columns[5].Width = 14;
        for (var i = 0; i < players.Length; i++)
        {
            var col = 6 + (i * 4);
            grid.Columns[col].Width = 14;
            grid.Columns[col + 1].Width = 7;
            grid.Columns[col + 2].Width = 14;
            grid.Columns[col + 3].Width = 14;
        }
        foreach (var row in rows)
        {
            var gridRow = grid.Rows.Add();
            // Each row must have at least the computed column count, or the indexing throws.
            for (var i = 0; i < columns; i++) gridRow.Cells[i].Value = row[i];
            for (var i = 0; i < columns; i++)
            {
                gridRow.Cells[i].Style.StringFormat = new PdfStringFormat(PdfTextAlignment.Center, PdfVerticalAlignment.Middle);
                // Team names are left-aligned without wrapping. Home goals sit right-aligned and
                // away goals left-aligned on either side of the centered dash, so a score reads as
                // one "2-1" unit.
                if (i is 0 or 2)
                {
                    gridRow.Cells[i].Style.StringFormat = new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Middle)
                    {
                        WordWrap = PdfWordWrapType.None
                    };
                    gridRow.Cells[i].Style.CellPadding = new PdfPaddings(4, 0, 2, 0);
                }
                else if (i == 3 || i >= 6 && (i - 6) % 4 == 0)
                {
                    gridRow.Cells[i].Style.StringFormat = new PdfStringFormat(PdfTextAlignment.Right, PdfVerticalAlignment.Middle);
                }
                else if (i == 5 || i >= 6 && (i - 6) % 4 == 2)
                {
                    gridRow.Cells[i].Style.StringFormat = new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Middle);
                }
                // The points column of each player is shaded to set it apart from the tip.
                if (i >= 6 && (i - 6) % 4 == 3) gridRow.Cells[i].Style.BackgroundBrush = new PdfSolidBrush(new PdfColor(225, 230, 236));
            }
        }
        // The totals row is added as a normal row after the match rows. Its first six cells stay
        // blank, and each player's total spans that player's four columns.
        var total = grid.Rows.Add();
        total.Height = 16;
        for (var i = 0; i < columns; i++)
        {
            total.Cells[i].Value = "";
            total.Cells[i].Style.StringFormat = new PdfStringFormat(PdfTextAlignment.Center, PdfVerticalAlignment.Middle);
            if (i < 6) total.Cells[i].Style.Borders.All = PdfPens.Transparent;
        }
        for (var i = 0; i < players.Length; i++)
        {
            var col = 6 + (i * 4);
            total.Cells[col].Value = totals[i].ToString();
            total.Cells[col].ColumnSpan = 4;
            total.Cells[col].Style.BackgroundBrush = new PdfSolidBrush(new PdfColor(225, 230, 236));
        }
        grid.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 8);
        header.Height = 18;
        // Every row except the totals row is forced to 16 points high; the totals row already got
        // 16 above.
        foreach (PdfGridRow gridRow in grid.Rows)
            if (gridRow != total)
                gridRow.Height = 16;
        grid.Headers.ApplyStyle(new PdfGridCellStyle
        {
            Font = new PdfStandardFont(PdfFontFamily.Helvetica, 8, PdfFontStyle.Bold),
            BackgroundBrush = new PdfSolidBrush(new PdfColor(225, 230, 236)),
            TextBrush = PdfBrushes.Black,
            StringFormat = new PdfStringFormat(PdfTextAlignment.Center, PdfVerticalAlignment.Middle)
        });
        // A thin pen is applied to every header and body cell. This overwrites the transparent
        // borders set on the totals row earlier, which is why those are cleared again further
        // down.
        var borderPen = new PdfPen(PdfBrushes.Black, 0.25f);
        foreach (PdfGridRow gridRow in grid.Headers)
            foreach (PdfGridCell cell in gridRow.Cells)
                cell.Style.Borders.All = borderPen;
        foreach (PdfGridRow gridRow in grid.Rows)
            foreach (PdfGridCell cell in gridRow.Cells)
                cell.Style.Borders.All = borderPen;
        // Removes the vertical lines on both sides of a dash cell and on the facing sides of its
        // neighbours, so each score looks like a single cell.
        void RemoveDashBorders(PdfGridRow row, int dashColumn)
        {
            row.Cells[dashColumn].Style.Borders.Left = PdfPens.Transparent;
            row.Cells[dashColumn].Style.Borders.Right = PdfPens.Transparent;
            row.Cells[dashColumn - 1].Style.Borders.Right = PdfPens.Transparent;
            row.Cells[dashColumn + 1].Style.Borders.Left = PdfPens.Transparent;
        }

        foreach (PdfGridRow gridRow in grid.Rows)
        {
            // Dash columns are 1 and 4 in the match part and 7 + 4 × i for each player. This also
            // runs on the totals row, where those columns fall inside the spanned total cells.
            RemoveDashBorders(gridRow, 1);
            RemoveDashBorders(gridRow, 4);
            for (var i = 0; i < players.Length; i++)
                RemoveDashBorders(gridRow, 6 + (i * 4) + 1);
        }
        // Clears the totals row's first six cells again, because the border loop above gave them
        // the thin pen.
        for (var i = 0; i < 6; i++) total.Cells[i].Style.Borders.All = PdfPens.Transparent;
        if (players.Length > 0)
        {
            // Restores the right border at the start and end of the last player's total cell,
            // which the dash border removal can leave open.
            var lastTotalCol = 6 + ((players.Length - 1) * 4);
            total.Cells[lastTotalCol].Style.Borders.Right = borderPen;
            total.Cells[lastTotalCol + 3].Style.Borders.Right = borderPen;
        }
        grid.Draw(page.Graphics, new PointF(24, top));
    }

    /// <summary>
    /// Zero amounts print as an empty cell; other amounts get at most two decimals in the current
    /// culture.
    /// </summary>
    private static string Money(double amount) => amount == 0 ? "" : amount.ToString("0.##", CultureInfo.CurrentCulture);

    private static void Save(PdfDocument document, string path)
    {
        // The PDF is rendered into memory once, so it can be copied to a second file name without
        // rendering again.
        using var ms = new MemoryStream();
        document.Save(ms);
        var fileName = path;
        var append = false;
        var number = 1;
        // Starts by overwriting the given path. If that file is held open, each later attempt uses
        // "name (n).ext" with n counting from 1, and numbers that already exist are skipped. For
        // example, a locked report.pdf with report (1).pdf present ends as report (2).pdf.
        while (true)
        {
            if (append && File.Exists(fileName))
            {
                fileName = AddSequenceNumber(path, number++);
                continue;
            }

            try
            {
                // FileShare.None makes the open fail while another process holds the file. On a
                // numbered name that does not exist yet, FileMode.Append simply creates the file.
                using var fs = new FileStream(fileName, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
                ms.Position = 0;
                ms.CopyTo(fs);
                break;
            }
            catch (IOException ex) when (IsSharingViolation(ex))
            {
                append = true;
                fileName = AddSequenceNumber(path, number++);
            }
        }

        // The file actually written, which may be a numbered variant, is opened with its
        // associated application.
        Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
    }

    /// <summary>
    /// Keeps the folder and extension and inserts the number before the extension, so C:\x\a.pdf
    /// with 2 becomes C:\x\a (2).pdf.
    /// </summary>
    private static string AddSequenceNumber(string path, int number)
    {
        var folder = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        return Path.Combine(folder, $"{name} ({number}){extension}");
    }

    private static bool IsSharingViolation(IOException exception)
    {
        // The low 16 bits of HResult hold the error code; only codes 32 and 33 count as a held
        // file.
        var errorCode = exception.HResult & 0xFFFF;
        return errorCode is 32 or 33;
    }
}
