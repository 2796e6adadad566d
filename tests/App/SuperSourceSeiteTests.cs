/*
 * Tests the SuperSource page against a connected ATEM simulator (MitSimulator) or a test-mode
 * switcher (MitTestbetrieb). Both helpers show the page and drain the dispatcher. AmSimulator
 * reads the first SuperSource as the simulator stored it under the test folder, so checks see what
 * actually arrived. Macro and media-pool results are read from the page and the switcher model
 * instead. The tests cover tab buttons, live dragging, crop, art source and layer, templates with
 * remembered sources, macro recording, masks, and following a newly selected switcher.
 */
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.SuperSource;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ATEMcontrol.Tests.App;

/// <summary>Die SuperSource-Seite, wie das Fenster sie mit dem gewählten Mischer verbindet.</summary>
public class SuperSourceSeiteTests
{
    /// <summary>Ein verbundener Simulator (zwei SuperSources), die Seite gezeigt.</summary>
    private static async Task<(HauptFensterModell Modell, string Ordner)> MitSimulator()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var modell = Fensterprobe.Modell(ordner);
        await Fensterprobe.AngelegtUndVerbunden(modell.Atems.SimulatorAnlegenCommand, modell.Atems.Geraete, a => a.VerbindenCommand);
        modell.ZeigeCommand.Execute(Seite.SuperSource);
        Dispatcher.UIThread.RunJobs();
        return (modell, ordner);
    }

    /// <summary>Ein verbundener Mischer im Testbetrieb, die Seite gezeigt.</summary>
    private static async Task<HauptFensterModell> MitTestbetrieb()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        await Fensterprobe.AngelegtUndVerbunden(modell.Atems.GeraetAnlegenCommand, modell.Atems.Geraete, a => a.VerbindenCommand);
        modell.ZeigeCommand.Execute(Seite.SuperSource);
        Dispatcher.UIThread.RunJobs();
        return modell;
    }

    /// <summary>Was der Simulator von der ersten SuperSource aufgeschrieben hat.</summary>
    private static SuperSourceState AmSimulator(HauptFensterModell modell, string ordner) =>
        new SimulatorSpeicher(Path.Combine(ordner, "simulatoren")).AtemStand(modell.Atem!.Kennung)!.SuperSources[0];

    [AvaloniaFact]
    public async Task ReiterKnoepfeZeigenGalerieOderArbeitsflaeche()
    {
        var (modell, _) = await MitSimulator();
        var fenster = Fensterprobe.Fenster(modell);
        var seite = modell.SuperSource;
        // Finds a page button by its exact content. Single fails if the text is missing or appears
        // twice.
        Button Knopf(string text) => fenster.FindControl<ScrollViewer>("SeiteSuperSource")!.GetVisualDescendants()
            .OfType<Button>().Single(b => Equals(b.Content, text));

        // Invokes the button's command with the button's own parameter, as a click would.
        Knopf("Animiert").Command!.Execute(Knopf("Animiert").CommandParameter);
        Assert.Same(seite.KapitelAnimiert[0], seite.AktuellesKapitel);
        Knopf("Bauen").Command!.Execute(Knopf("Bauen").CommandParameter);
        Assert.False(seite.ZeigtGalerie);
        Assert.True(fenster.FindControl<Canvas>("Arbeitsflaeche")!.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task GezogenesFensterGehtImLiveBetriebZumMischer()
    {
        var (modell, ordner) = await MitSimulator();
        var fenster = Fensterprobe.Fenster(modell);
        var seite = modell.SuperSource;
        seite.ZeigeReiterCommand.Execute(SuperSourceReiter.Bauen);
        // With Live on, the dragged position must reach the simulator without any apply command.
        seite.Live = true;
        fenster.UpdateLayout();
        var flaeche = fenster.FindControl<Canvas>("Arbeitsflaeche")!;
        var kasten = seite.Fenster.First(f => f.An);
        var x0 = kasten.X;

        // The drag starts at the centre of the first enabled box. That point is converted from
        // canvas to window coordinates because the mouse events are raised on the window. The drag
        // then moves 60 pixels right.
        var start = flaeche.TranslatePoint(new Point(kasten.Links + kasten.Breite / 2, kasten.Oben + kasten.Hoehe / 2), fenster)!.Value;
        fenster.MouseDown(start, MouseButton.Left);
        fenster.MouseMove(start + new Point(60, 0));
        fenster.MouseUp(start + new Point(60, 0), MouseButton.Left);

        Assert.True(kasten.X > x0);
        // After the drag, the box's X must have grown and must equal the simulator's PositionX for
        // the same Index.
        Assert.Equal(kasten.X, AmSimulator(modell, ordner).Boxes.Single(b => b.Index == kasten.Index).PositionX);
    }

    [AvaloniaFact]
    public async Task ZuschnittGehtMitAnwendenZumMischer()
    {
        var (modell, ordner) = await MitSimulator();
        var kasten = modell.SuperSource.Fenster[0];
        // Crop values are set on the first box and then sent with JetztAnwenden. The simulator
        // must show Cropped with CropLeft 4.
        kasten.Beschnitten = true;
        kasten.SchnittLinks = 4;

        await modell.SuperSource.JetztAnwendenCommand.ExecuteAsync(null);

        var box = AmSimulator(modell, ordner).Boxes[0];
        Assert.True(box.Cropped);
        Assert.Equal(4, box.CropLeft);
    }

    [AvaloniaFact]
    public async Task GrafikQuelleUndLageGehenZumMischer()
    {
        var (modell, ordner) = await MitSimulator();
        var seite = modell.SuperSource;
        var quelle = seite.GrafikQuellen[1];

        // Setting these two properties alone, with no command, sends the second art source and the
        // foreground layer to the simulator.
        seite.GrafikQuelle = quelle;
        seite.GrafikVorn = true;

        var stand = AmSimulator(modell, ordner);
        Assert.Equal((long?)quelle.Nummer, stand.FillInputId);
        Assert.True(stand.ArtIsForeground);
    }

    [AvaloniaFact]
    public async Task VorlageWirdMitGemerkterQuelleAngewandt()
    {
        var (modell, ordner) = await MitSimulator();
        var seite = modell.SuperSource;
        // Applies the first tile of the picture-in-picture template with source 5 for box 1. The
        // simulator's box at index 1 must then have size 0.25 and input 5.
        seite.GewaehltesKapitelStatisch = seite.KapitelStatisch.Single(k => k.Id == "bild_im_bild");
        seite.GewaehlteKachel = seite.AktuellesKapitel!.Kacheln[0];
        var feld = seite.Quellenfelder.Single(f => f.FensterNummer == 1);
        feld.Gewaehlt = feld.Auswahl.Single(w => w.Nummer == 5);

        await seite.VorlageAnwendenCommand.ExecuteAsync(null);

        var box = AmSimulator(modell, ordner).Boxes[1];
        Assert.Equal((0.25, 5L), (box.Size, box.InputId));
        // Gemerkt neben den Einstellungen des Fensters, nicht in denen des Benutzers.
        var gemerkt = new VorlagenQuellenSpeicher(Path.Combine(ordner, "vorlagen-quellen.json"));
        Assert.Equal(5, gemerkt.Fuer(seite.GewaehlteKachel.Layout.Id)!.Fenster[1]);
    }

    [AvaloniaFact]
    public async Task BewegteVorlageWirdAlsMacroAufgezeichnet()
    {
        var modell = await MitTestbetrieb();
        var seite = modell.SuperSource;
        seite.ZeigeReiterCommand.Execute(SuperSourceReiter.Animiert);
        // Records the animated template "seiten_tauschen" into macro slot 3. The status names slot
        // 3, while the macro with Nummer 2 receives the layout Id as its name, so slots count from
        // one and macro numbers from zero.
        seite.GewaehlteKachel = seite.AktuellesKapitel!.Kacheln.Single(k => k.Layout.Id == "seiten_tauschen");
        seite.MacroPlatz = 3;

        await seite.AlsMacroAufzeichnenCommand.ExecuteAsync(null);

        Assert.Null(seite.Fehler);
        Assert.Equal(Localization.L("Als Macro %@ aufgezeichnet", "3"), seite.Zustand);
        Assert.Equal(seite.GewaehlteKachel.Layout.Id, modell.Atem!.Macros.Single(m => m.Nummer == 2).Name);
        await seite.LadeAsync();
        // Der Mischer steht nach dem Aufzeichnen auf dem letzten Schritt: die Seiten sind getauscht.
        Assert.Equal((8.0, -8.0), (seite.Fenster[0].X, seite.Fenster[1].X));
    }

    [AvaloniaFact]
    public async Task MaskeLandetImMediaPoolUndVorDenFenstern()
    {
        var modell = await MitTestbetrieb();
        var seite = modell.SuperSource;
        // Loads a circle mask into the place at index 2. That place must then be labelled as
        // number 3 with the localized shape name, and the art must move to the front.
        seite.GewaehlteMaskenform = seite.Maskenformen.Single(f => f.Wert == Maskenform.Kreis);
        seite.GewaehlterPlatz = seite.MediaPoolPlaetze[2];

        await seite.MaskeLadenCommand.ExecuteAsync(null);

        Assert.Null(seite.Fehler);
        Assert.Equal(Localization.L("Platz %1$@ — %2$@", "3", Localization.L("Kreis")), seite.MediaPoolPlaetze[2].Beschriftung);
        Assert.True(seite.GrafikVorn);
    }

    [AvaloniaFact]
    public async Task SeiteFolgtDemGewaehltenMischer()
    {
        var (modell, _) = await MitSimulator();
        Assert.True(modell.SuperSource.ZeigtSuperSourceWahl);
        // A test-mode switcher is added and selected. The page must follow it: the SuperSource
        // choice the simulator offered disappears, and the status reads 2 of 4 boxes on.
        var test = await Fensterprobe.AngelegtUndVerbunden(modell.Atems.GeraetAnlegenCommand, modell.Atems.Geraete, a => a.VerbindenCommand);

        modell.Atems.Waehle(test);
        Dispatcher.UIThread.RunJobs();

        Assert.False(modell.SuperSource.ZeigtSuperSourceWahl);
        Assert.Equal(Localization.L("%1$@ von %2$@ Fenstern an", "2", "4"), modell.SuperSource.Zustand);
    }
}
