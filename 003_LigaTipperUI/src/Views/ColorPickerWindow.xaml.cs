using System.Windows;
using System.Windows.Media;

namespace LigaTipper.UI.Views;

public partial class ColorPickerWindow : Window
{
    public ColorPickerWindow(Color initialColor)
    {
        InitializeComponent();
        RedSlider.Value = initialColor.R;
        GreenSlider.Value = initialColor.G;
        BlueSlider.Value = initialColor.B;
        // Set here as well, because a slider left at 0 raises no ValueChanged.
        ColorPreview.Background = new SolidColorBrush(CurrentColor);
    }

    /// <summary>
    /// Set only when the dialog is confirmed. The colour is always opaque.
    /// </summary>
    public Color? SelectedColor { get; private set; }

    private Color CurrentColor => Color.FromRgb((byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ColorPreview.Background = new SolidColorBrush(CurrentColor);
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        SelectedColor = CurrentColor;
        DialogResult = true;
    }
}
