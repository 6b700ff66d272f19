/*
 * Supplies the home page with a matchday headline, a jackpot line and a start image whose size,
 * opacity and background mode come from App.UserSettings. The constructor builds the matchday text
 * once by waiting synchronously for IMatchdayService, and RefreshMatchdayInfoAsync can rebuild it
 * later using the same rules. RefreshStartImage reads the settings and loads a custom image file
 * if one exists, otherwise the bundled Field.png. Changing StartImageSize or StartImage recomputes
 * StartImageWidth and StartImageHeight, so the image keeps its aspect ratio inside a square of
 * StartImageSize.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LigaTipper.Application.Services.Interfaces;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System;

namespace LigaTipper.UI.ViewModels
{
    public partial class HomeViewModel : ObservableObject
    {
        /// <summary>
        /// Edge length of the square the image is fitted into. This default and those below hold
        /// only until the constructor calls RefreshStartImage.
        /// </summary>
        private double _startImageSize = 300;

        private double _startImageWidth = 300;

        private double _startImageHeight = 300;

        private double _startImageOpacity = 0.25;

        private bool _startImageAsBackground;

        private readonly IMatchdayService _matchdayService;

        [ObservableProperty]
        private string _matchday = string.Empty;

        [ObservableProperty]
        private string _jackpot = string.Empty;

        public double StartImageWidth
        {
            get => _startImageWidth;
            private set
            {
                _startImageWidth = value;
                OnPropertyChanged(nameof(StartImageWidth));
            }
        }

        public double StartImageHeight
        {
            get => _startImageHeight;
            private set
            {
                _startImageHeight = value;
                OnPropertyChanged(nameof(StartImageHeight));
            }
        }

        public double StartImageSize
        {
            get => _startImageSize;
            private set
            {
                _startImageSize = value;
                OnPropertyChanged(nameof(StartImageSize));
                UpdateStartImageDimensions();
            }
        }

        public double StartImageOpacity
        {
            get => _startImageOpacity;
            private set
            {
                _startImageOpacity = value;
                OnPropertyChanged(nameof(StartImageOpacity));
            }
        }

        public bool StartImageAsBackground
        {
            get => _startImageAsBackground;
            private set
            {
                _startImageAsBackground = value;
                OnPropertyChanged(nameof(StartImageAsBackground));
            }
        }

        /// <summary>
        /// Assigned directly, so no dimension update runs here; the constructor's RefreshStartImage
        /// call replaces it through the setter.
        /// </summary>
        private ImageSource _startImage = new BitmapImage(new Uri("pack://application:,,,/Images/Field.png", UriKind.Absolute));
        public ImageSource StartImage
        {
            get => _startImage;
            private set
            {
                _startImage = value;
                OnPropertyChanged(nameof(StartImage));
                UpdateStartImageDimensions();
            }
        }

        public HomeViewModel(IMatchdayService matchdayService)
        {
            _matchdayService = matchdayService ?? throw new ArgumentNullException(nameof(matchdayService));

            // Blocks until the service answers, so Matchday and Jackpot are set before the
            // constructor returns. Example: NextMatchday 12 gives "12. Spieltag - " plus the short
            // date, with nothing after the dash when the date is null; 35 or higher gives
            // "Saisonende" and no jackpot text.
            var info = _matchdayService.GetCurrentMatchdayInfoAsync().GetAwaiter().GetResult();
            if (info.NextMatchday > 34)
            {
                Matchday = "Saisonende";
                Jackpot = string.Empty;
            }
            else
            {
                Matchday = $"{info.NextMatchday}. Spieltag - {info.NextMatchDayDate?.ToShortDateString()}";

                // Only enabled jackpots are listed: both enabled give "Jackpot: X € -
                // Tagesjackpot: Y €", and neither gives an empty string.
                var parts = new List<string>();
                if (info.IsBigJackpotEnabled)
                    parts.Add($"Jackpot: {info.BigJackpot} €");
                if (info.IsSmallJackpotEnabled)
                    parts.Add($"Tagesjackpot: {info.SmallJackpot} €");

                Jackpot = string.Join(" - ", parts);
            }

            RefreshStartImage();
        }

        /// <summary>
        /// Applies the constructor's matchday and jackpot rules without blocking the caller.
        /// </summary>
        public async Task RefreshMatchdayInfoAsync()
        {
            var info = await _matchdayService.GetCurrentMatchdayInfoAsync();

            if (info.NextMatchday > 34)
            {
                Matchday = "Saisonende";
                Jackpot = string.Empty;
            }
            else
            {
                Matchday = $"{info.NextMatchday}. Spieltag - {info.NextMatchDayDate?.ToShortDateString()}";

                var parts = new List<string>();
                if (info.IsBigJackpotEnabled)
                    parts.Add($"Jackpot: {info.BigJackpot} €");
                if (info.IsSmallJackpotEnabled)
                    parts.Add($"Tagesjackpot: {info.SmallJackpot} €");

                Jackpot = string.Join(" - ", parts);
            }
        }

        public void RefreshStartImage()
        {
            // Size is held to 100–2000 and opacity to 0–1, falling back to 300 and 0.25 when no
            // settings exist. The size is set first, so the later StartImage assignment recomputes
            // the dimensions with the new size.
            StartImageSize = Math.Clamp(App.UserSettings?.StartImageSize ?? 300, 100, 2000);
            StartImageOpacity = Math.Clamp(App.UserSettings?.StartImageOpacity ?? 0.25, 0, 1);
            StartImageAsBackground = App.UserSettings?.StartImageAsBackground ?? false;

            var path = App.UserSettings?.CustomStartImagePath;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                try
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad reads the whole file during EndInit rather than on first use, and
                    // Freeze makes the bitmap immutable so it can be shared across threads.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(path, UriKind.Absolute);
                    bi.EndInit();
                    bi.Freeze();
                    StartImage = bi;

                    return;
                }
                catch (Exception)
                {
                }
            }

            // Reached when no path is set, the file does not exist, or loading it threw and the
            // empty catch swallowed the error.
            StartImage = new BitmapImage(new Uri("pack://application:,,,/Images/Field.png", UriKind.Absolute));
        }

        /// <summary>
        /// Fits the image into a StartImageSize square by scaling its longer side to that size.
        /// Example: a 1200×800 bitmap with size 300 gives a scale of 0.25, so the result is
        /// 300×200. A source that is not a BitmapSource, or that reports zero pixels, falls back to
        /// a size×size square.
        /// </summary>
        private void UpdateStartImageDimensions()
        {
            if (StartImage is not BitmapSource bitmapSource ||
                bitmapSource.PixelWidth <= 0 ||
                bitmapSource.PixelHeight <= 0)
            {
                StartImageWidth = StartImageSize;
                StartImageHeight = StartImageSize;
                return;
            }

            var scale = StartImageSize / Math.Max(bitmapSource.PixelWidth, bitmapSource.PixelHeight);

            StartImageWidth = bitmapSource.PixelWidth * scale;
            StartImageHeight = bitmapSource.PixelHeight * scale;
        }
    }
}
