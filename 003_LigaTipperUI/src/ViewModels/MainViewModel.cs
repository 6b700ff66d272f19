/*
 * Exposes one command per page, each asking INavigationService to show that page type, and hands
 * the window's Frame to the navigation service. SetFrame passes the frame on and then opens
 * HomePage as the start page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LigaTipper.UI.Navigation;
using LigaTipper.UI.Views;

namespace LigaTipper.UI.ViewModels
{
    public class MainViewModel
    {
        private readonly INavigationService _navigationService;
        private Frame _frame;

        public ICommand NavigateHomeCommand { get; }
        public ICommand NavigateJackpotCommand { get; }
        public ICommand NavigateRecordsCommand { get; }
        public ICommand NavigateStandingCommand { get; }
        public ICommand NavigateStatisticCommand { get; }
        public ICommand NavigateTableCommand { get; }
        public ICommand NavigateTipCommand { get; }
        public ICommand NavigateSettingsCommand { get; }

        /// <summary>
        /// No null check here: a null service fails only when a command or SetFrame runs.
        /// </summary>
        public MainViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;

            NavigateHomeCommand = new RelayCommand(_ => _navigationService.Navigate<HomePage>());
            NavigateJackpotCommand = new RelayCommand(_ => _navigationService.Navigate<JackpotPage>());
            NavigateRecordsCommand = new RelayCommand(_ => _navigationService.Navigate<RecordsPage>());
            NavigateStandingCommand = new RelayCommand(_ => _navigationService.Navigate<StandingPage>());
            NavigateStatisticCommand = new RelayCommand(_ => _navigationService.Navigate<StatisticPage>());
            NavigateTableCommand = new RelayCommand(_ => _navigationService.Navigate<TablePage>());
            NavigateTipCommand = new RelayCommand(_ => _navigationService.Navigate<TipPage>());
            NavigateSettingsCommand = new RelayCommand(_ => _navigationService.Navigate<SettingsPage>());
        }

        /// <summary>
        /// The frame reaches the service only when it is the concrete NavigationService; for any
        /// other implementation the cast yields null and only the HomePage navigation runs.
        /// </summary>
        public void SetFrame(Frame frame)
        {
            _frame = frame;
            (_navigationService as NavigationService)?.SetFrame(_frame);

            _navigationService.Navigate<HomePage>();
        }

        private void NavigateTo(Page page)
        {
            _navigationService.Navigate(page);
        }
    }
}
