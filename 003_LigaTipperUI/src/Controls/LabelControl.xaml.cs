using System.Windows.Controls;

namespace LigaTipper.UI.Controls;

/// <summary>
/// Kapselt ein einfaches visuelles Element.
/// </summary>
public partial class LabelControl : UserControl
{
    /// <summary>
    /// Initialisiert das visuelle Element.
    /// </summary>
    public LabelControl() => InitializeComponent();
}
