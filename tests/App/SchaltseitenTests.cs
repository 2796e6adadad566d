/*
 * Exercises the switcher pages of the main-window model against a device created in test mode, and
 * in one case against a simulator. The areas covered are input and output names, aux routing,
 * macros, tally and multiview. Verbinde creates, selects and connects the device through the ATEM
 * list. Tests that inspect controls also build the window and show the matching page before
 * searching its visual tree. Results are read back after draining the dispatcher, waiting on a
 * condition or reloading the page.
 */
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Tests.Netz;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ATEMcontrol.Tests.App;

/// <summary>Eingänge und Ausgänge, Macros, Tally und Multiview am gewählten Mischer.</summary>
public class SchaltseitenTests
{
    /// <summary>Ein Mischer im Testbetrieb (die Attrappe), angelegt, gewählt und verbunden.</summary>
    private static Task<AtemSeiteModell> Verbinde(HauptFensterModell modell) =>
        Fensterprobe.AngelegtUndVerbunden(modell.Atems.GeraetAnlegenCommand, modell.Atems.Geraete, a => a.VerbindenCommand);

    [AvaloniaFact]
    public async Task Namen_gehen_mit_Eingabetaste_und_Verlassen_an_den_Mischer()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        var fenster = Fensterprobe.Fenster(modell);
        var atem = await Verbinde(modell);
        modell.ZeigeCommand.Execute(Seite.EingaengeUndAusgaenge);
        fenster.UpdateLayout();
        // Picks only the text boxes bound to the row for source 3, in visual order: the long name
        // first, then the short name.
        var felder = fenster.FindControl<Control>("SeiteEingaengeUndAusgaenge")!.GetVisualDescendants()
            .OfType<TextBox>().Where(t => t.DataContext is QuellenZeile { Nummer: 3 }).ToList();

        felder[0].Focus();
        felder[0].Text = "Bühne";
        // Enter in the long-name box must move focus to the short-name box. Focusing the first box
        // again takes focus from the second, and that must commit the short name too.
        fenster.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.True(felder[1].IsFocused);
        felder[1].Text = "Bü";
        felder[0].Focus();
        Dispatcher.UIThread.RunJobs();

        var zeile = atem.Quellen.Single(q => q.Nummer == 3);
        // Both names are read from the ...ImMischer properties, which reflect the switcher side,
        // not the edit fields.
        Assert.Equal(("Bühne", "Bü"), (zeile.NameImMischer, zeile.KurzNameImMischer));
    }

    [AvaloniaFact]
    public async Task Ein_zu_langer_Name_wird_abgewiesen_und_gemeldet()
    {
        var atem = await Verbinde(Fensterprobe.Modell(Fensterprobe.NeuerOrdner()));
        var zeile = atem.Quellen.Single(q => q.Nummer == 4);

        // The name is longer than the switcher accepts, so it is rejected. The error starts with
        // the source as "Quelle 4:", and the switcher keeps "Kamera 4".
        zeile.Name = "Ein viel zu langer Name";
        zeile.NameUebernehmenCommand.Execute(null);

        Dispatcher.UIThread.RunJobs();
        Assert.StartsWith("Quelle 4:", atem.Fehler);
        Assert.Equal("Kamera 4", zeile.NameImMischer);
    }

    [AvaloniaFact]
    public async Task Aux_wird_umgestellt()
    {
        var atem = await Verbinde(Fensterprobe.Modell(Fensterprobe.NeuerOrdner()));

        // Events raised by the switcher are collected to show that routing the aux with Nummer
        // 8001 produced an InputChanged for that output.
        var gemeldet = new List<AtemClientEvent>();
        atem.MischerMeldet += gemeldet.Add;
        var aux = atem.Ausgaenge.Single(a => a.Nummer == 8001);

        // Assigning GewaehlteQuelle alone sends the routing; no command is run.
        aux.GewaehlteQuelle = atem.Quellen.Single(q => q.Nummer == 1000);
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(new AtemClientEvent.InputChanged(8001), gemeldet);
        Assert.Null(atem.Fehler);
        Assert.Equal(1000, aux.GewaehlteQuelle?.Nummer);
    }

    [AvaloniaFact]
    public async Task Macro_laeuft_in_Schleife_und_haelt_an()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        var atem = await Verbinde(modell);
        modell.ZeigeCommand.Execute(Seite.Macros);

        // With repeat on, the macro at index 1, shown as "Macro 2", reports that it is looping.
        // The test waits because the running flag is set after StartenCommand returns. Stopping
        // clears the flag but keeps the repeat choice.
        atem.MacroWiederholt = true;
        atem.Macros[1].StartenCommand.Execute(null);
        await Warten.BisAsync(() => atem.Macros[1].Laeuft);
        Assert.Equal("Macro 2 läuft (Wiederholung)", atem.MacroZustand);

        await atem.MacroAnhaltenCommand.ExecuteAsync(null);
        Assert.False(atem.Macros[1].Laeuft);
        Assert.Equal("Kein Macro aktiv", atem.MacroZustand);
        Assert.True(atem.MacroWiederholt);
    }

    [AvaloniaFact]
    public async Task Tally_zeigt_Programm_und_Vorschau()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        await Verbinde(modell);

        // Right after connecting, source 1 is the only one on program and source 2 the only one on
        // preview.
        Assert.Equal([1L], modell.Atem!.Quellen.Where(q => q.AufProgramm).Select(q => q.Nummer));
        Assert.Equal([2L], modell.Atem.Quellen.Where(q => q.AufVorschau).Select(q => q.Nummer));
    }

    [AvaloniaFact]
    public async Task Multiview_Fenster_Quelle_Einblendungen_und_Viertel()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        await Verbinde(modell);
        modell.ZeigeCommand.Execute(Seite.Multiview);
        var seite = modell.Multiview;

        // The first non-fixed small window is routed to source 1000, all labels are turned off,
        // and the quarter named "or" is toggled. A reload must then show all three changes, with
        // ViertelObenRechtsKlein true.
        var zeile = seite.Viertel.SelectMany(v => v.Kleine).First(z => !z.IstFest);
        zeile.Quelle = zeile.MoeglicheQuellen.Single(q => q.Nummer == 1000);
        await seite.AlleNamenCommand.ExecuteAsync(null);
        await seite.ViertelUmschaltenCommand.ExecuteAsync("or");

        await seite.LadeAsync();
        var zeilen = seite.Viertel.SelectMany(v => v.Kleine).ToList();
        Assert.Equal(1000, zeilen.Single(z => z.Nummer == zeile.Nummer).Quelle.Nummer);
        Assert.All(zeilen, z => Assert.False(z.ZeigtNamen));
        Assert.True(seite.ViertelObenRechtsKlein);

        // A rejected edit keeps its message through the reload that follows it.
        var fest = seite.Viertel.Select(v => v.Gross).First(z => z is { IstFest: true })!;
        // Picks any source other than the current one for a fixed large window, an edit the
        // switcher refuses. The test ends once the page's Fehler is set.
        fest.Quelle = fest.MoeglicheQuellen.First(q => q.Nummer != fest.Quelle?.Nummer);
        await Warten.BisAsync(() => seite.Fehler is not null);
    }

    [AvaloniaFact]
    public async Task Multiview_Randfarbe_erst_ganz_getippt_und_Tausch()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        await Verbinde(modell);
        modell.ZeigeCommand.Execute(Seite.Multiview);
        var seite = modell.Multiview;

        // "#FF00" has only four hex digits and counts as incomplete, so the reload still shows
        // "#FFFFFF". The six-digit colour and the swap flag are both sent and read back.
        seite.Randfarbe = "#FF00";
        await seite.LadeAsync();
        Assert.Equal("#FFFFFF", seite.Randfarbe);
        seite.Randfarbe = "#FF0000";
        seite.ProgrammVorschauGetauscht = true;

        await seite.LadeAsync();
        Assert.Equal(("#FF0000", true), (seite.Randfarbe, seite.ProgrammVorschauGetauscht));
    }

    [AvaloniaFact]
    public async Task Simulator_zeigt_alle_Multiview_Fenster_mit_Quelle()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        var fenster = Fensterprobe.Fenster(modell);
        // This test uses a simulator instead of test mode. Its multiview has ten small windows,
        // and every non-fixed one must have a source.
        await Fensterprobe.AngelegtUndVerbunden(modell.Atems.SimulatorAnlegenCommand, modell.Atems.Geraete, a => a.VerbindenCommand);
        modell.ZeigeCommand.Execute(Seite.Multiview);
        fenster.UpdateLayout();

        var schirm = fenster.FindControl<Border>("MultiviewSchirm")!;
        var zeilen = modell.Multiview.Viertel.SelectMany(v => v.Kleine).ToList();
        Assert.Equal(10, zeilen.Count);
        Assert.All(zeilen.Where(z => !z.IstFest), z => Assert.NotNull(z.Quelle));
        // Counts only visible combo boxes with a selected source, which must number eight here.
        // The top of each must lie above the bottom of the MultiviewSchirm border, so it sits
        // inside the drawn screen.
        var wahlen = schirm.GetVisualDescendants().OfType<ComboBox>().Where(c => c.IsEffectivelyVisible && c.SelectedItem is QuellenWahl).ToList();
        Assert.Equal(8, wahlen.Count);
        Assert.All(wahlen, w => Assert.True(w.TranslatePoint(new(0, 0), schirm)!.Value.Y < schirm.Bounds.Height));
    }
}
