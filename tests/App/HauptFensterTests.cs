using ATEMcontrol.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace ATEMcontrol.Tests.App;

public class HauptFensterTests
{
    [AvaloniaFact]
    public void JedeSeiteWirdDurchZeigeSichtbar()
    {
        var fenster = Fensterprobe.Fenster(Fensterprobe.Modell(Fensterprobe.NeuerOrdner()));
        var modell = (HauptFensterModell)fenster.DataContext!;
        foreach (var seite in Enum.GetValues<Seite>())
        {
            modell.ZeigeCommand.Execute(seite);
            foreach (var andere in Enum.GetValues<Seite>())
                Assert.Equal(andere == seite, fenster.FindControl<Control>("Seite" + andere)!.IsVisible);
        }
    }
}
