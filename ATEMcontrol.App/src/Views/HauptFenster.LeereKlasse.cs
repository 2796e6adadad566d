using Avalonia.Controls;

namespace ATEMcontrol.App.Views
{
  /// <summary>
  /// Code-behind for the main window; the tile layout and bindings live in the XAML markup.
  /// </summary>
  public partial class HauptFenster : Window
  {
  }
}
