using System.Windows.Controls;

namespace LigaTipper.UI.Navigation;

/// <summary>
/// Kapselt die Navigation zwischen Seiten im gemeinsamen Frame des Hauptfensters.
/// </summary>
public interface INavigationService
{
    /// <summary>
    /// Setzt den Navigations-Frame des Hauptfensters.
    /// </summary>
    void SetFrame(Frame frame);

    /// <summary>
    /// Navigiert zu einer vorhandenen Seitenansicht.
    /// </summary>
    void Navigate(Page page);

    /// <summary>
    /// Navigiert zu einer Seite anhand ihres Typs.
    /// </summary>
    void Navigate<TPage>() where TPage : Page;
}
