/*
 * Loads record lists from IEwigRepository and shows them as ranked rows. Each Load method fetches
 * one list, rebuilds Rows on the UI thread through UpdateRows and then sets a matching Title;
 * LoadTopNAsync takes the count chosen from AvailableTopN. RefreshCurrentSeasonRecordsAsync only
 * forwards to ISeasonRecordService and does not reload Rows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LigaTipper.Application.Services.Interfaces;
using LigaTipper.Domain.Interfaces;
using LigaTipper.Domain.Entities;
using System.Collections.ObjectModel;
using System.Windows;

namespace LigaTipper.UI.ViewModels
{
    public partial class RecordsViewModel : ObservableObject
    {
        private readonly IEwigRepository _ewigRepository;
        private readonly ISeasonRecordService _seasonRecordService;

        [ObservableProperty]
        private string _title = "Rekorde";

        public ObservableCollection<EwigRowItem> Rows { get; }

        /// <summary>
        /// Choices 1 through 10 for the n passed to LoadTopNAsync.
        /// </summary>
        public List<int> AvailableTopN { get; }

        public RecordsViewModel(IEwigRepository ewigRepository, ISeasonRecordService seasonRecordService)
        {
            _ewigRepository = ewigRepository ?? throw new ArgumentNullException(nameof(ewigRepository));
            _seasonRecordService = seasonRecordService ?? throw new ArgumentNullException(nameof(seasonRecordService));

            Rows = new ObservableCollection<EwigRowItem>();
            AvailableTopN = Enumerable.Range(1, 10).ToList();
        }

        public Task RefreshCurrentSeasonRecordsAsync(CancellationToken ct = default)
        {
            return _seasonRecordService.UpdateCurrentSeasonRecordsAsync(ct);
        }

        public async Task LoadGesamtAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var list = await _ewigRepository.GetEwigGesamtAsync(ct).ConfigureAwait(false);
            UpdateRows(list);
            // UpdateRows waits for the dispatcher, so the heading changes only after the new rows
            // are in place.
            Title = "Höchste Gesamtpunktzahl";
        }

        public async Task LoadEinzelAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var list = await _ewigRepository.GetEwigEinzelAsync(ct).ConfigureAwait(false);
            UpdateRows(list);
            Title = "Höchster Spieltag";
        }

        public async Task LoadTopNAsync(int n, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var list = await _ewigRepository.GetEwigTopNAsync(n, ct).ConfigureAwait(false);
            UpdateRows(list);
            // Example: n = 3 gives the title "Die meisten 3er".
            Title = $"Die meisten {n}er";
        }

        /// <summary>
        /// Numbers rows by list position and leaves the place blank when a row's Punkte equal the
        /// previous row's, so tied rows share the upper rank. Example: Punkte 50, 50, 40 give "1.",
        /// "", "3.". Only neighbouring rows are compared, so the order the repository returns
        /// decides how ties group.
        /// </summary>
        private void UpdateRows(List<EwigRow> list)
        {
            // Update the UI on the dispatcher thread
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Rows.Clear();
                int place = 1;
                int? lastPunkte = null;
                foreach (var r in list)
                {
                    var row = new EwigRowItem
                    {
                        Place = lastPunkte.HasValue && r.Punkte == lastPunkte ? string.Empty : $"{place}.",
                        Name = r.Name,
                        Punkte = r.Punkte,
                        Saison = r.Saison ?? string.Empty,
                    };

                    Rows.Add(row);
                    lastPunkte = r.Punkte;
                    // Incremented for every row, including blank-place ties, so the rank after a
                    // tie skips ahead.
                    place++;
                }
            });
        }

        /// <summary>
        /// Place is text so that tied rows can show an empty rank; a null Saison is stored as an
        /// empty string.
        /// </summary>
        public class EwigRowItem
        {
            public string Place { get; set; } = string.Empty;

            public int Punkte { get; set; }

            public string Name { get; set; } = string.Empty;

            public string Saison { get; set; } = string.Empty;
        }
    }
}
