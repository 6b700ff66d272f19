using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LigaTipper.UI.ViewModels;

namespace LigaTipper.UI.Views
{
    /// <summary>
    /// Ewige Rekorde: Gesamtpunkte, bester Spieltag und die meisten Treffer je Punktwert.
    /// </summary>
    public partial class RecordsPage : Page
    {
        private readonly RecordsViewModel _vm;
        private Button? _activeButton;
        /// <summary>
        /// Reloads the list currently shown; the refresh button runs it after recomputing.
        /// </summary>
        private Func<Task> _reload;

        public RecordsPage(RecordsViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = _vm;
            _reload = () => _vm.LoadGesamtAsync();
        }

        /// <summary>
        /// Loaded fires each time the page is shown again, which returns it to the total points.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            await ShowAsync(GesamtButton, () => _vm.LoadGesamtAsync());
        }

        private async void GesamtButton_Click(object sender, RoutedEventArgs e)
        {
            await ShowAsync(GesamtButton, () => _vm.LoadGesamtAsync());
        }

        private async void EinzelButton_Click(object sender, RoutedEventArgs e)
        {
            await ShowAsync(EinzelButton, () => _vm.LoadEinzelAsync());
        }

        private async void TopNButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: int n } button) return;
            await ShowAsync(button, () => _vm.LoadTopNAsync(n));
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await _vm.RefreshCurrentSeasonRecordsAsync();
            await _reload();
        }

        private async Task ShowAsync(Button button, Func<Task> load)
        {
            _reload = load;
            await load();
            SetActiveButton(button);
        }

        private void SetActiveButton(Button activeButton)
        {
            if (_activeButton is not null)
            {
                _activeButton.Background = Brushes.Transparent;
                _activeButton.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            }

            _activeButton = activeButton;
            activeButton.Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
            activeButton.BorderBrush = Brushes.White;
        }
    }
}
