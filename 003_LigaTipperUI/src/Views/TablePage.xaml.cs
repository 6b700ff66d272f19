/*
 * Shows a league table and lets the user switch between home, away and overall standings. The view
 * model comes in through the constructor and becomes the data context; on load the overall table
 * is fetched. Each button handler maps its mode to the view model's table type, awaits the load,
 * and only then highlights its own button.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LigaTipper.UI.ViewModels;

namespace LigaTipper.UI.Views
{
    /// <summary>
    /// Tabellenanzeige mit Umschaltung zwischen Heim/Auswärts/Gesamt.
    /// </summary>
    public partial class TablePage : Page
    {
        private TableViewModel? _vm;

        public TablePage(TableViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = _vm;
        }

        /// <summary>
        /// The overall table is loaded first, and the button is marked only after the load has
        /// finished.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null)
            {
                await _vm.LoadAsync(TableViewModel.TableType.Overall);
                SetActiveButton(GesamtButton);
            }
        }

        private async void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadTableAsync(TableMode.Home);
            SetActiveButton(HeimButton);
        }

        private async void AwayButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadTableAsync(TableMode.Away);
            SetActiveButton(AuswärtsButton);
        }

        private async void OverallButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadTableAsync(TableMode.Overall);
            SetActiveButton(GesamtButton);
        }

        /// <summary>
        /// All three buttons are reset to a transparent background and a faint white border (alpha
        /// 64 of 255). The chosen button then gets a light fill (alpha 48) and a solid white
        /// border.
        /// </summary>
        private void SetActiveButton(Button activeButton)
        {
            foreach (var btn in new[] { HeimButton, GesamtButton, AuswärtsButton })
            {
                btn.Background = Brushes.Transparent;
                btn.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            }

            activeButton.Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
            activeButton.BorderBrush = Brushes.White;
        }

        /// <summary>
        /// Without a view model this does nothing. Any mode other than Home or Away falls back to
        /// Overall.
        /// </summary>
        private async Task LoadTableAsync(TableMode mode)
        {
            if (_vm == null) return;

            var tableType = mode switch
            {
                TableMode.Home => TableViewModel.TableType.Home,
                TableMode.Away => TableViewModel.TableType.Away,
                _ => TableViewModel.TableType.Overall
            };

            await _vm.LoadAsync(tableType);
        }

        private enum TableMode
        {
            Home,
            Away,
            Overall
        }
    }
}
