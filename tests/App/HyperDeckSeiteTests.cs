/*
 * Drives the HyperDeck page model of a fresh main-window model against simulated recorders. It
 * covers tabs and selection, the device limit, recording and transport, slot cards with two-step
 * formatting, starting and stopping all decks, persistence across a rebuilt model, and the
 * clip-row template. Each test uses its own new folder. Commands are awaited and the UI dispatcher
 * queue is then drained, because the checked values arrive through work queued on the UI thread.
 */
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.HyperDeck;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Sprache;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace ATEMcontrol.Tests.App;

/// <summary>Die HyperDeck-Seite mit simulierten Rekordern, wie das Hauptfenster sie verbindet.</summary>
public class HyperDeckSeiteTests
{
    /// <summary>
    /// Builds a whole main-window model in a new folder and keeps only its HyperDeck page.
    /// </summary>
    private static HyperDeckSeiteModell Seite() => Fensterprobe.Modell(Fensterprobe.NeuerOrdner()).HyperDeck;

    /// <summary>Ein Simulator mehr, verbunden; seine Meldungen laufen über die Oberfläche.</summary>
    private static Task<HyperDeckGeraetModell> Verbunden(HyperDeckSeiteModell seite) =>
        Fensterprobe.AngelegtUndVerbunden(seite.SimulatorAnlegenCommand, seite.Geraete, d => d.VerbindenCommand);

    /// <summary>
    /// Runs the command to completion, then drains the dispatcher queue so that work it queued on
    /// the UI thread has run before the assertions that follow.
    /// </summary>
    private static async Task Fuehre(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand befehl)
    {
        await befehl.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Reiter_und_Geraetereiter_wechseln()
    {
        var seite = Seite();
        seite.SimulatorAnlegenCommand.Execute(null);
        seite.SimulatorAnlegenCommand.Execute(null);

        seite.ZeigeReiterCommand.Execute(HyperDeckReiter.Einschuebe);
        // Choosing the second device must take the selection from the first one, while the slots
        // tab chosen just before stays shown.
        seite.Geraete[1].WaehleCommand.Execute(null);

        Assert.True(seite.ZeigtEinschuebe);
        Assert.Same(seite.Geraete[1], seite.Ausgewaehlt);
        Assert.False(seite.Geraete[0].IstAusgewaehlt);
        seite.ZeigeReiterCommand.Execute(HyperDeckReiter.AlleGeraete);
        Assert.False(seite.ZeigtEinGeraet);
    }

    [AvaloniaFact]
    public async Task Decks_anlegen_verbinden_trennen_hoechstens_zehn()
    {
        var seite = Seite();
        // One plain device plus one connected simulator exist before the loop. Ten further
        // creation attempts therefore exceed Hoechstzahl, the count must stop at the limit, and
        // adding must be disabled.
        seite.HinzufuegenCommand.Execute(null);
        var deck = await Verbunden(seite);
        Assert.True(deck.Verbunden);
        Assert.NotEmpty(deck.Geraetetext);

        await deck.TrennenCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.False(deck.Verbunden);

        for (var i = 0; i < 10; i++) seite.SimulatorAnlegenCommand.Execute(null);
        Assert.Equal(HyperDeckSeiteModell.Hoechstzahl, seite.Geraete.Count);
        Assert.False(seite.KannHinzufuegen);
    }

    [AvaloniaFact]
    public async Task Nimmt_unter_Anlass_und_Kuerzel_auf_haelt_an_stellt_bereit_und_spielt_ab()
    {
        var seite = Seite();
        var deck = await Verbunden(seite);
        seite.Anlass = "Gala";
        deck.Kuerzel = "AB";

        await Fuehre(deck.AufnehmenCommand);
        Assert.True(deck.NimmtAuf);
        // The first clip name is the event and short code combined by HyperDeckDateiname.Zusammen,
        // then a four-digit counter starting at 0001 and the .mov extension.
        Assert.Equal($"{HyperDeckDateiname.Zusammen("Gala", "AB")}_0001.mov", deck.Clips[0].Name);
        await Fuehre(deck.AnhaltenCommand);
        // The transport state is compared through LaufwerkWort, so the check follows the display
        // text that word maps to.
        Assert.Equal(HyperDeckGeraetModell.LaufwerkWort("stopped"), deck.LaufwerkZustand);
        // StelleBereit is not awaited, so the queue is drained by hand before checking that the
        // clip is current.
        deck.Clips[0].StelleBereitCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(deck.Clips[0].IstAktuell);
        await Fuehre(deck.AbspielenCommand);
        Assert.Equal(HyperDeckGeraetModell.LaufwerkWort("play"), deck.LaufwerkZustand);
        // Enabling remote control and blinking are checked only by the remote flag being set and
        // no error being reported.
        await Fuehre(deck.FreigebenCommand);
        await Fuehre(deck.BlinkenCommand);
        Assert.True(deck.FernsteuerungFrei);
        Assert.Null(deck.Fehler);
    }

    [AvaloniaFact]
    public async Task Einschub_nachstellen_waehlen_und_in_zwei_Schritten_formatieren()
    {
        var deck = await Verbunden(Seite());
        // The second slot is used. Its card state is set directly with StelleNach, to "bereit" and
        // then "voll", instead of through recorded media.
        var karte = deck.Einschuebe[1];

        karte.StelleNachCommand.Execute("bereit");
        karte.WaehleCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(karte.IstAktiv);
        karte.StelleNachCommand.Execute("voll");
        Assert.True(karte.FastVoll);

        // Formatting takes two steps: the card's command only opens the question on the deck.
        // Cancelling closes it and leaves the fill level at 100, while confirming closes it and
        // empties the card to 0.
        karte.FormatiereCommand.Execute(null);
        Assert.True(deck.ZeigtFormatFrage);
        deck.FormatAbbrechenCommand.Execute(null);
        Assert.False(deck.ZeigtFormatFrage);
        Assert.Equal(100, karte.Fuellstand);

        karte.FormatiereCommand.Execute(null);
        await Fuehre(deck.FormatBestaetigenCommand);
        Assert.False(deck.ZeigtFormatFrage);
        Assert.Equal(0, karte.Fuellstand);
    }

    [AvaloniaFact]
    public async Task Alle_starten_und_beenden_mit_Zaehlung()
    {
        var seite = Seite();
        await Verbunden(seite);
        await Verbunden(seite);

        // With two connected simulators the count reads 2 of 2 after starting and 0 of 2 after
        // stopping. The total counts devices, not recording ones.
        await Fuehre(seite.AlleAufnahmenStartenCommand);
        Assert.Equal(Localization.L("%1$@ von %2$@ Geräten nehmen auf", "2", "2"), seite.Zaehlung);
        await Fuehre(seite.AlleAufnahmenBeendenCommand);
        Assert.Equal(Localization.L("%1$@ von %2$@ Geräten nehmen auf", "0", "2"), seite.Zaehlung);
    }

    /// <summary>Früher schrieb erst Verbinden oder Entfernen die Liste fest.</summary>
    [AvaloniaFact]
    public void Neue_umbenannte_und_umgestellte_Decks_ueberstehen_den_Neustart()
    {
        // Two decks get a custom name, a short code and a simulator model with no connect or
        // remove in between. A second model built on the same folder, which stands for a restart,
        // must read all three back.
        var ordner = Fensterprobe.NeuerOrdner();
        var seite = Fensterprobe.Modell(ordner).HyperDeck;
        seite.HinzufuegenCommand.Execute(null);
        seite.SimulatorAnlegenCommand.Execute(null);
        seite.Geraete[0].EigenerName = "Regie";
        seite.Geraete[1].Kuerzel = "AB";
        seite.Geraete[1].SimModellWahl = HyperDeckModelle.Alle[^1];

        var neu = Fensterprobe.Modell(ordner).HyperDeck;

        Assert.Equal("Regie", neu.Geraete[0].EigenerName);
        Assert.Equal("AB", neu.Geraete[1].Kuerzel);
        Assert.Equal(HyperDeckModelle.Alle[^1], neu.Geraete[1].SimModell);
        // Der Stand des Simulators liegt im Ordner des Fensters, nicht im Benutzerordner.
        Assert.NotEmpty(Directory.EnumerateFiles(Path.Combine(ordner, "simulatoren"), "*", SearchOption.AllDirectories));
    }

    /// <summary>Früher stand statt der Beschriftung das Bindungsobjekt im Knopf.</summary>
    [AvaloniaFact]
    public void Clipzeile_zeigt_Texte_statt_Bindungen()
    {
        var fenster = Fensterprobe.Fenster(Fensterprobe.Modell(Fensterprobe.NeuerOrdner()));
        // Builds the ClipZeile template from the window's resources directly on a row for clip 1,
        // without showing the page. The first button must carry the localized label, and every
        // button must have a plain string tooltip.
        var zeile = ((IDataTemplate)fenster.Resources["ClipZeile"]!).Build(new HyperDeckClipZeile(1))!;
        var knoepfe = zeile.GetLogicalDescendants().OfType<Button>().ToList();

        Assert.Equal(Localization.L("Bereitstellen"), knoepfe[0].Content);
        Assert.All(knoepfe, knopf => Assert.IsType<string>(ToolTip.GetTip(knopf)));
    }
}
