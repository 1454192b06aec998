/*
 * Restyles the standard WPF button with a translucent white background and no border, and dims it
 * to half opacity whenever it becomes disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HexLauncher;
/// <summary>
/// A customized button.
/// </summary>
public class Button : System.Windows.Controls.Button {
    public Button() {
        Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
        BorderThickness = new(0);
        BorderBrush = Brushes.Transparent;
        if(!IsEnabled) {
            Background = Brushes.Transparent;
        }
        IsEnabledChanged += delegate {
            Opacity = IsEnabled ? 1 : 0.5;
        };
    }
}
