using System.Windows;
using LigaTipper.Infrastructure.Models;

namespace LigaTipper.UI.Views;

public partial class AddMitspielerWindow : Window
{
    private readonly int _mitspielerNr;
    private readonly List<string?> _existingNicknames;

    public AddMitspielerWindow(int mitspielerNr, IEnumerable<string?> existingNicknames)
    {
        InitializeComponent();
        _mitspielerNr = mitspielerNr;
        _existingNicknames = existingNicknames.ToList();
        TitleText.Text = $"Neuer Mitspieler Nr. {mitspielerNr}";
    }

    /// <summary>
    /// Set only when the dialog is confirmed with a valid nickname.
    /// </summary>
    public Mitspieler? CreatedPlayer { get; private set; }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var nickname = NicknameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(nickname))
        {
            MessageBox.Show("Bitte einen Nickname eingeben.", "Mitspieler hinzufügen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The same rule as SettingsViewModel.SaveAsync: trimmed and compared ignoring case, so
        // " max " clashes with "Max".
        if (_existingNicknames.Any(existing => string.Equals(existing?.Trim(), nickname, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show($"Der Nickname „{nickname}“ ist bereits vergeben.", "Mitspieler hinzufügen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CreatedPlayer = new Mitspieler
        {
            MitspielerNr = _mitspielerNr,
            Mitspielername = nickname,
            MitSpielernameLang = FullNameBox.Text.Trim(),
            Email = EmailBox.Text.Trim()
        };
        DialogResult = true;
    }
}
