using System.Windows.Controls;

namespace LigaTipper.UI.Controls;

/// <summary>
/// Zeigt ein Fenstersymbol an.
/// </summary>
public partial class ImageControl : UserControl
{
    /// <summary>
    /// Initialisiert die Symbol-Darstellung.
    /// </summary>
    public ImageControl()
    {
        // Loads the XAML that declares the WindowIcon image.
        InitializeComponent();
    }
}
