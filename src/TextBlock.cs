using System.Windows.Controls;

namespace HexLauncher;

/// <summary>
/// A customized TextBlock.
/// </summary>
public class TextBlock : System.Windows.Controls.TextBlock {
    /// <summary>
    /// Shadows the WPF TextBlock in this namespace, so every TextBlock created here uses Raleway.
    /// </summary>
    public TextBlock() {
        FontFamily = MainWindow.raleway;
    }
}
