using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LigaTipper.UI.Controls;

/// <summary>
/// Zeigt kurze Statusmeldungen an und blendet diese nach einer festgelegten Zeit wieder aus.
/// </summary>
public partial class ToastNotification : UserControl
{
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };

    /// <summary>
    /// Initialisiert die Toast-Darstellung und verbindet den Ausblend-Timer.
    /// </summary>
    public ToastNotification()
    {
        InitializeComponent();

        _timer.Tick += (_, _) =>
        {
            // Stopping first makes each countdown hide the toast only once.
            _timer.Stop();
            HideMessage();
        };
    }

    /// <summary>
    /// Zeigt eine Statusmeldung an und startet das verzögerte Ausblenden.
    /// </summary>
    /// <param name="message">Anzuzeigender Meldungstext.</param>
    /// <param name="duration">Optionale Anzeigedauer der Meldung.</param>
    public void ShowMessage(string message, TimeSpan? duration = null)
    {
        MessageText.Text = message;
        Visibility = Visibility.Visible;
        // Starts transparent and 24 lower, so the message fades in while sliding up.
        Opacity = 0;
        NotificationTransform.Y = 24;

        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        NotificationTransform.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase()
            });

        // Restarting gives each new message its full duration; null falls back to 3 seconds.
        _timer.Stop();
        _timer.Interval = duration ?? TimeSpan.FromSeconds(3);
        _timer.Start();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Stopped so a pending tick does not hide again.
        _timer.Stop();
        HideMessage();
    }

    private void HideMessage()
    {
        // Starting from the current opacity and offset avoids a jump when hidden mid fade-in.
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
        // Collapsed only after the fade, so the toast stays visible while fading.
        fade.Completed += (_, _) => Visibility = Visibility.Collapsed;

        BeginAnimation(OpacityProperty, fade);
        NotificationTransform.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(NotificationTransform.Y, 24, TimeSpan.FromMilliseconds(180)));
    }
}
