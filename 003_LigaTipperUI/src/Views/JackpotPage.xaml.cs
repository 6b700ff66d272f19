/*
 * Shows the jackpot view model's two lists, the big jackpot and the daily jackpot, with two
 * buttons to switch between them. Each button awaits the matching load on the view model and then
 * marks itself as active. The view model serves as DataContext and is also kept in a field for
 * those calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LigaTipper.UI.ViewModels;

namespace LigaTipper.UI.Views
{
    /// <summary>
    /// Gewinner des Jackpots und des Tagesjackpots mit dem Stand zum nächsten Spieltag.
    /// </summary>
    public partial class JackpotPage : Page
    {
        private readonly JackpotViewModel _vm;

        public JackpotPage(JackpotViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = _vm;
        }

        /// <summary>
        /// Loaded fires each time the page is shown again, which returns it to the jackpot.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            await _vm.LoadBigJackpotAsync();
            SetActiveButton(BigJackpotButton);
        }

        private async void BigJackpotButton_Click(object sender, RoutedEventArgs e)
        {
            await _vm.LoadBigJackpotAsync();
            SetActiveButton(BigJackpotButton);
        }

        private async void SmallJackpotButton_Click(object sender, RoutedEventArgs e)
        {
            await _vm.LoadSmallJackpotAsync();
            SetActiveButton(SmallJackpotButton);
        }

        /// <summary>
        /// Resets both buttons to transparent with a faint white border (alpha 64 of 255), then
        /// gives the chosen one a light fill (alpha 48) and a solid white border, so only one looks
        /// selected.
        /// </summary>
        private void SetActiveButton(Button activeButton)
        {
            foreach (var btn in new[] { BigJackpotButton, SmallJackpotButton })
            {
                btn.Background = Brushes.Transparent;
                btn.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            }

            activeButton.Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
            activeButton.BorderBrush = Brushes.White;
        }
    }
}
