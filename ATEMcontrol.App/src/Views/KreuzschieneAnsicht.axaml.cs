using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ATEMcontrol.App.Views;

/// <summary>
/// Kreuzschiene: jede Zeile ist ein Ausgang, daneben die Dropdown-Liste der
/// Eingänge und die Schaltfläche für die Sperre des Ausgangs.
/// </summary>
public partial class KreuzschieneAnsicht : UserControl
{
    /// <summary>
    /// Loads the layout from KreuzschieneAnsicht.axaml; without InitializeComponent the column
    /// headers and output rows never appear.
    /// </summary>
    public KreuzschieneAnsicht()
    {
        InitializeComponent();
    }
}
