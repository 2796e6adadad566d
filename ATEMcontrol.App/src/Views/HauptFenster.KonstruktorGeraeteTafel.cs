using Avalonia.Controls;

namespace ATEMcontrol.App.Views;

// Hauptfenster: Geräte-Tafel zwischen Top-Bar und Programm/Vorschau.
public partial class HauptFenster : Window {
    public HauptFenster() {
        // Builds the device panel from the XAML; named controls exist only afterwards.
        InitializeComponent();
    }
}
