/*
 * Fills the jackpot page with either the big jackpot or the daily jackpot (Tagesjackpot) rows.
 * Each load method first reads the jackpot amount from the Starts table through AppDbContext;
 * zero, null or an empty table switches the page to a disabled, empty state. Otherwise it fetches
 * rows from IJackpotRepository, sorts them, derives the table height from the row count and builds
 * a status line from IMatchdayService. It then replaces Title, the flags, the sizes and Rows in
 * one dispatcher callback. The two load methods differ only in the column, repository call, amount
 * and wording they use.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Windows;
using LigaTipper.Domain.Entities;

namespace LigaTipper.UI.ViewModels
{
    public partial class JackpotViewModel : ObservableObject
    {
        private readonly IJackpotRepository _jackpotRepository;
        private readonly IMatchdayService _matchdayService;
        /// <summary>
        /// Queried directly for the Starts values that decide whether a jackpot is shown.
        /// </summary>
        private readonly AppDbContext _dbContext;

        /// <summary>
        /// False hides the table; it is set true only after a load finds a positive amount.
        /// </summary>
        [ObservableProperty]
        private bool _selectedJackpotEnabled = false;

        [ObservableProperty]
        private string _title = "Jackpot";

        /// <summary>
        /// Default pixel sizes; every successful load overwrites both from the row count.
        /// </summary>
        [ObservableProperty]
        private int _tableHeight = 350;

        [ObservableProperty]
        private int _tableInnerHeight = 345;

        /// <summary>
        /// Height of one table row, used in the height formula of both load methods.
        /// </summary>
        [ObservableProperty]
        private int _rowHeight = 24;

        [ObservableProperty]
        private string _nextMatchdayInfo = "";

        public ObservableCollection<JackpotRowItem> Rows { get; }

        public JackpotViewModel(IJackpotRepository jackpotRepository, IMatchdayService matchdayService, AppDbContext dbContext)
        {
            _jackpotRepository = jackpotRepository ?? throw new ArgumentNullException(nameof(jackpotRepository));
            _matchdayService = matchdayService ?? throw new ArgumentNullException(nameof(matchdayService));
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));

            Rows = new ObservableCollection<JackpotRowItem>();
        }

        public async Task LoadBigJackpotAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // Uses the first Jackpot value the query returns, with null read as 0; an empty Starts
            // table also yields 0 and ends in the disabled state.
            if (await _dbContext.Starts.AsNoTracking().Select(start => start.Jackpot ?? 0).FirstOrDefaultAsync(ct).ConfigureAwait(false) <= 0)
            {
                // ConfigureAwait(false) above may leave this method on a pool thread, so bound
                // properties and Rows are changed through the dispatcher.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Title = "Jackpot";
                    SelectedJackpotEnabled = false;
                    Rows.Clear();
                    NextMatchdayInfo = string.Empty;
                });
                return;
            }

            var list = await _jackpotRepository.GetBigJackpotAsync(ct).ConfigureAwait(false);
            // Rows are sorted by matchday, then by player name, ignoring case under the current
            // culture.
            var ordered = list.OrderBy(r => r.SpieltagNr).ThenBy(r => r.Mitspieler, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Adds one extra row's height plus 7 pixels. Example: 5 rows with RowHeight 24 give (5
            // + 1) * 24 + 7 = 151, with an inner height of 143.
            var tableHeight = (ordered.Count + 1) * RowHeight + 7;
            var tableInnerHeight = tableHeight - 8;
            var info = await _matchdayService.GetCurrentMatchdayInfoAsync(ct);

            // A NextMatchday above 34 switches to the carry-over text for the next season.
            var nextMatchdayInfo = info.NextMatchday > 34
                ? $"Restjackpot für die nächste Saison {info.BigJackpot} EUR"
                : $"am {info.NextMatchday}. Spieltag sind {info.BigJackpot} EUR im Jackpot";

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Title = "Jackpot";
                SelectedJackpotEnabled = true;
                TableHeight = tableHeight;
                TableInnerHeight = tableInnerHeight;
                NextMatchdayInfo = nextMatchdayInfo;
                // Old rows are removed before the new ones are added, so repeated loads never
                // duplicate entries.
                Rows.Clear();

                foreach (var r in ordered)
                {
                    Rows.Add(new JackpotRowItem
                    {
                        SpieltagNr = r.SpieltagNr,
                        Mitspieler = r.Mitspieler,
                        Geld = r.Geld,
                        Punkte = r.Punkte
                    });
                }
            });
        }

        /// <summary>
        /// Same steps as LoadBigJackpotAsync, but keyed on the Tagesjackpot column,
        /// GetSmallJackpotAsync and the SmallJackpot amount.
        /// </summary>
        public async Task LoadSmallJackpotAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            if (await _dbContext.Starts.AsNoTracking().Select(start => start.Tagesjackpot ?? 0).FirstOrDefaultAsync(ct).ConfigureAwait(false) <= 0)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Title = "Tagesjackpot";
                    SelectedJackpotEnabled = false;
                    Rows.Clear();
                    NextMatchdayInfo = string.Empty;
                });
                return;
            }

            var list = await _jackpotRepository.GetSmallJackpotAsync(ct).ConfigureAwait(false);
            var ordered = list.OrderBy(r => r.SpieltagNr).ThenBy(r => r.Mitspieler, StringComparer.CurrentCultureIgnoreCase).ToList();

            var tableHeight = (ordered.Count + 1) * RowHeight + 7;
            var tableInnerHeight = tableHeight - 8;
            var info = await _matchdayService.GetCurrentMatchdayInfoAsync(ct);

            var nextMatchdayInfo = info.NextMatchday > 34
                ? $"Restjackpot für die nächste Saison {info.SmallJackpot} EUR"
                : $"am {info.NextMatchday}. Spieltag sind {info.SmallJackpot} EUR im Tagesjackpot";

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Title = "Tagesjackpot";
                SelectedJackpotEnabled = true;
                TableHeight = tableHeight;
                TableInnerHeight = tableInnerHeight;
                NextMatchdayInfo = nextMatchdayInfo;
                Rows.Clear();

                foreach (var r in ordered)
                {
                    Rows.Add(new JackpotRowItem
                    {
                        SpieltagNr = r.SpieltagNr,
                        Mitspieler = r.Mitspieler,
                        Geld = r.Geld,
                        Punkte = r.Punkte
                    });
                }
            });
        }

        /// <summary>
        /// Init-only display row; each load creates new instances from the repository rows rather
        /// than binding those rows directly.
        /// </summary>
        public class JackpotRowItem
        {
            public int SpieltagNr { get; init; }

            public string Mitspieler { get; init; } = string.Empty;

            public double Geld { get; init; }

            public int Punkte { get; init; }
        }
    }
}
