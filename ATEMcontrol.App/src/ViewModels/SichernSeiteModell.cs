/*
 * Two backup panels, one for the switcher and one for the Videohub, share one file dialog that can
 * be swapped at any time. The ATEM panel adapts the shared ProjektTafelModell to an
 * AtemSeiteModell. It fills the backup choices from the supported areas and watches the device's
 * connection and display name. It turns the chosen areas into project text, reads project text
 * back into choices, and plays a project back or resets the labels over the device connection.
 * UmstellenAuf has to attach a device first, or the create, play-back and reset steps throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Projekt;
using Sprache = ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Das Modell des Sichern-Reiters: je eine Sicherung für den Switcher und den Videohub,
/// beide mit demselben Dateidialog.
/// </summary>
public sealed class SichernSeiteModell
{
    public SichernSeiteModell(IProjektDateidialog? dateidialog = null)
    {
        Dateidialog = dateidialog;

        // The lambdas read Dateidialog on every call, so a dialog assigned after construction
        // reaches both panels without rebuilding them.
        Atem = new AtemSicherungModell(() => Dateidialog);
        Videohub = new VideohubSicherungModell(() => Dateidialog);
    }

    public AtemSicherungModell Atem { get; }
    public VideohubSicherungModell Videohub { get; }

    public IProjektDateidialog? Dateidialog { get; set; }
}

/// <summary>
/// Der Sicherungsbereich für den ATEM Switcher.
/// </summary>
public sealed class AtemSicherungModell : ProjektTafelModell
{
    public AtemSicherungModell(Func<IProjektDateidialog?> dialog) : base(dialog)
    {
        // Every area the service supports starts out both selected and selectable; the choices
        // come from a loaded file only in LiesDatei.
        foreach (var ist in AtemProjektDienst.UnterstuetzteBereiche)
            SichernBereiche.Add(NeueWahl(ist, ist.Rohwert(),
                NameVon(ist), ErklaerungVon(ist),
                gewaehlt: true, waehlbar: true));
    }

    private AtemSeiteModell? _geraet;

    public override string Titel => Sprache.Localization.L("ATEM Switcher");
    public override string UrsprungErklaerung =>
        Sprache.Localization.L("Setzt die Beschriftungen aller Eingänge auf die Werksnamen des Switchers zurück. " +
                      "Multiview, Macros und die übrigen Einstellungen bleiben unberührt — dafür bietet der ATEM keine " +
                      "Rücksetzfunktion.");
    public override string UrsprungKnopf => Sprache.Localization.L("Beschriftungen zurücksetzen");
    public override string RueckfrageTitel => Sprache.Localization.L("Beschriftungen zurücksetzen?");

    public override string RueckfrageText =>
        Sprache.Localization.L("Alle Eingangsnamen von „%@“ werden auf die Werksnamen gesetzt. Das lässt sich nur mit einem vorher gesicherten Projekt rückgängig machen.",
                      Geraetename);

    protected override bool GeraetVorhanden => _geraet is not null;
    protected override bool GeraetVerbunden => _geraet?.Verbunden == true;
    protected override string GeraetAnzeigename => _geraet?.Anzeigename ?? "";
    protected override string DateinameSuffix => "ATEM";

    /// <summary>
    /// Stellt den Bereich auf ein anderes Gerät um.
    /// </summary>
    public void UmstellenAuf(AtemSeiteModell? geraet)
    {
        // The same instance returns early, so the handler is never subscribed twice and no refresh
        // fires.
        if (ReferenceEquals(_geraet, geraet)) return;

        // Unsubscribing first keeps events from the previous device from refreshing this panel.
        if (_geraet is not null) _geraet.PropertyChanged -= GeraetGeaendert;
        _geraet = geraet;
        if (geraet is not null) geraet.PropertyChanged += GeraetGeaendert;

        // The switch itself passes true, while property events from the device pass false.
        GeraetHatSichGeaendert(true);
    }

    /// <summary>
    /// Only the connection state and display name trigger a refresh; other property changes are
    /// ignored.
    /// </summary>
    private void GeraetGeaendert(object? absender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ohne Namen kann sich alles geändert haben.
        if (string.IsNullOrEmpty(e.PropertyName) ||
            e.PropertyName is nameof(AtemSeiteModell.Verbunden) or nameof(AtemSeiteModell.Anzeigename))
            GeraetHatSichGeaendert(false);
    }

    protected override async Task<string> ErstelleTextAsync(IReadOnlyList<object> bereiche)
    {
        var geraet = _geraet ?? throw new InvalidOperationException("Kein Gerät.");

        // The cast throws InvalidCastException if the list holds anything other than
        // AtemProjektBereich values.
        return ProjektCodierer.CodierenAlsText(await AtemProjektDienst.ErstellenAsync(
            geraet.Verbindung, geraet.Anzeigename, geraet.Adresse,
            bereiche.Cast<AtemProjektBereich>()));
    }

    protected override GeladeneProjektdatei LiesDatei(string text)
    {
        var projekt = ProjektCodierer.DecodierenAusText<AtemProjekt>(text);

        var wahlen = projekt.VerfuegbareBereiche.Select(bereich =>
        {
            // An area listed in the file but unknown to the service still shows up, unselected and
            // locked, so the user can see it was not restored.
            var ist = AtemProjektDienst.IstUnterstuetzt(bereich);
            return NeueWahl(bereich, bereich.Rohwert(),
                NameVon(bereich), ErklaerungVon(bereich),
                gewaehlt: ist, waehlbar: ist);
        }).ToList();

        // The last flag tells whether the file carries macros at all; a file without a macro block
        // gives false.
        return new GeladeneProjektdatei(
            projekt, projekt.GeraetName, projekt.GesichertAm, projekt.IstNeuerAlsBekannt,
            projekt.Makros is not null, wahlen);
    }
    protected override Task<ProjektBericht> SpieleZurueckAsync(
        GeladeneProjektdatei datei, IReadOnlyList<object> bereiche) =>
        AtemProjektDienst.ZurueckspielenAsync(
            (_geraet ?? throw new InvalidOperationException("Kein Gerät.")).Verbindung,
            (AtemProjekt)datei.Projekt,
            bereiche.Cast<AtemProjektBereich>());

    protected override Task<ProjektBericht> SetzeZurueckAsync() =>
        AtemProjektDienst.BeschriftungenZuruecksetzenAsync(
            (_geraet ?? throw new InvalidOperationException("Kein Gerät.")).Verbindung);

    /// <summary>
    /// Each name is returned as a function, so the localized text is looked up only when it is
    /// shown; an unknown area yields an empty string.
    /// </summary>
    private static Func<string> NameVon(AtemProjektBereich ist) => ist switch
    {
        AtemProjektBereich.Beschriftungen => () => Sprache.Localization.L("Beschriftungen"),
        AtemProjektBereich.Multiview => () => Sprache.Localization.L("Multiview"),
        AtemProjektBereich.Streaming => () => Sprache.Localization.L("Streaming-Einstellungen"),
        AtemProjektBereich.Aufnahme => () => Sprache.Localization.L("Aufnahme-Einstellungen"),
        _ => () => "",
    };

    /// <summary>
    /// As in NameVon, unknown areas get an empty explanation.
    /// </summary>
    private static Func<string> ErklaerungVon(AtemProjektBereich ist) => ist switch
    {
        AtemProjektBereich.Beschriftungen => () => Sprache.Localization.L("Long- und Short-Name jedes Eingangs"),
        AtemProjektBereich.Multiview => () => Sprache.Localization.L("Ansicht, Fensterbelegung und Einblendungen beider Multiviews"),
        AtemProjektBereich.Streaming => () => Sprache.Localization.L("Dienst, Adresse und Bitraten (ohne Stream-Schlüssel)"),
        AtemProjektBereich.Aufnahme => () => Sprache.Localization.L("Dateiname und Zielmedien"),
        _ => () => "",
    };
}
