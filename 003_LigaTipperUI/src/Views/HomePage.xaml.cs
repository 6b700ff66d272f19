using System.Windows.Controls;
using LigaTipper.UI.ViewModels;

namespace LigaTipper.UI.Views
{
    /// <summary>
    /// Startseite mit dem nächsten Spieltag, dem Jackpotstand und dem Startbild.
    /// </summary>
    public partial class HomePage : Page
    {
        public HomePage(HomeViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
