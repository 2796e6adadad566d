/*
 * Connects the backup panel inherited from the base class to a single Videohub device page. The
 * constructor offers every VideohubProjektBereich value for saving, with each one preselected.
 * UmstellenAuf moves the PropertyChanged subscription to the current device. The overrides then
 * read that device's state and pass saving, restoring and resetting to VideohubProjektDienst over
 * its connection. A loaded file offers only the areas it actually contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Projekt;
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Sichert und stellt das Projekt eines Videohub-Geräts her.
/// </summary>
public sealed class VideohubSicherungModell : ProjektTafelModell
{
    private VideohubSeiteModell? _geraet;

    public VideohubSicherungModell(Func<IProjektDateidialog> dialog) : base(dialog)
    {
        // Enum.GetValues yields each area once, so adding an enum member adds a preselected save
        // choice automatically.
        foreach (var bereich in Enum.GetValues<VideohubProjektBereich>())
        {
            SichernBereiche.Add(NeueWahl(
                bereich,
                bereich.Rohwert(),
                NameVon(bereich),
                ErklaerungVon(bereich),
                waehlbar: true,
                gewaehlt: true));
        }
    }

    /// <summary>Schließt die Anzeige an ein anderes Gerät an — oder an keines.</summary>
    public void UmstellenAuf(VideohubSeiteModell? geraet)
    {
        // Switching to the same device, or from null to null, returns early so the handler is
        // never attached twice and no refresh runs.
        if (ReferenceEquals(_geraet, geraet)) return;

        // Detach from the old device first, so its later changes no longer refresh this panel.
        if (_geraet is not null) _geraet.PropertyChanged -= GeraetGeaendert;
        _geraet = geraet;
        if (geraet is not null) geraet.PropertyChanged += GeraetGeaendert;

        GeraetHatSichGeaendert(true);
    }

    /// <summary>
    /// Reagiert nur auf Änderungen an Verbindung und Anzeigename des Geräts.
    /// </summary>
    private void GeraetGeaendert(object? absender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it counts like a change
        // of Verbunden or Anzeigename; any other property is ignored.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName is nameof(VideohubSeiteModell.Verbunden) or nameof(VideohubSeiteModell.Anzeigename))
            GeraetHatSichGeaendert(false);
    }

    public override string Titel => Localization.L("Videohub");

    public override string UrsprungErklaerung => Localization.L(
        "Benennt alle Ein- und Ausgänge in „Input 1 …“ und „Output 1 …“ um. Das Videohub-Protokoll kennt keinen Werksreset — die App schreibt diesen Grundzustand, statt ihn vom Gerät anzufordern.");

    public override string UrsprungKnopf => Localization.L("Grundzustand herstellen");

    public override string RueckfrageTitel => Localization.L("Grundzustand herstellen?");

    /// <summary>
    /// The question depends on the same RoutingAuchZuruecksetzen flag that SetzeZurueckAsync passes
    /// on, so the text matches what the reset will do.
    /// </summary>
    public override string RueckfrageText => RoutingAuchZuruecksetzen
        ? Localization.L("Beschriftungen und Routing von „%@“ werden zurückgesetzt. Das Routing zu ändern schaltet sofort die Bilder an allen Ausgängen um.", Geraetename)
        : Localization.L("Alle Beschriftungen von „%@“ werden zurückgesetzt. Das Routing bleibt unverändert.", Geraetename);

    public override bool HatRoutingWahl => true;

    protected override bool GeraetVorhanden => _geraet is not null;

    protected override bool GeraetVerbunden => _geraet?.Verbunden ?? false;

    protected override string GeraetAnzeigename => _geraet?.Anzeigename ?? "";

    protected override string DateinameSuffix => "Videohub";

    protected override Task<string> ErstelleTextAsync(IReadOnlyList<object> bereiche)
    {
        // Save, restore and reset all need a device; without one they throw
        // InvalidOperationException instead of reaching the service with null.
        var geraet = _geraet ?? throw new InvalidOperationException("Kein Gerät.");
        // The list holds boxed VideohubProjektBereich values from the choices; Cast throws if any
        // other type is passed in.
        var projekt = VideohubProjektDienst.Erstellen(geraet.Verbindung, geraet.Anzeigename, geraet.Adresse, bereiche.Cast<VideohubProjektBereich>());
        return Task.FromResult(ProjektCodierer.CodierenAlsText(projekt));
    }

    protected override GeladeneProjektdatei LiesDatei(string text)
    {
        var projekt = ProjektCodierer.DecodierenAusText<VideohubProjekt>(text);
        // Choices are built from the areas stored in the file rather than the whole enum, so a
        // file lacking Sperren offers no Sperren choice.
        var bereiche = projekt.VerfuegbareBereiche
            .Select(bereich => NeueWahl(bereich, bereich.Rohwert(), NameVon(bereich), ErklaerungVon(bereich), waehlbar: true, gewaehlt: true))
            .ToList();
        return new GeladeneProjektdatei(projekt, projekt.GeraetName, projekt.GesichertAm, projekt.IstNeuerAlsBekannt, false, bereiche);
    }

    protected override Task<ProjektBericht> SpieleZurueckAsync(GeladeneProjektdatei datei, IReadOnlyList<object> bereiche)
    {
        var geraet = _geraet ?? throw new InvalidOperationException("Kein Gerät.");
        // The cast relies on LiesDatei having stored a VideohubProjekt in the loaded file.
        return VideohubProjektDienst.ZurueckspielenAsync(geraet.Verbindung, (VideohubProjekt)datei.Projekt, bereiche.Cast<VideohubProjektBereich>());
    }

    protected override Task<ProjektBericht> SetzeZurueckAsync()
    {
        var geraet = _geraet ?? throw new InvalidOperationException("Kein Gerät.");
        return VideohubProjektDienst.GrundzustandAsync(geraet.Verbindung, RoutingAuchZuruecksetzen);
    }

    /// <summary>
    /// Returning functions means Localization.L runs on each call rather than once; unlisted enum
    /// values get an empty name.
    /// </summary>
    private static Func<string> NameVon(VideohubProjektBereich bereich) => bereich switch
    {
        VideohubProjektBereich.Beschriftungen => () => Localization.L("Beschriftungen"),
        VideohubProjektBereich.Routing      => () => Localization.L("Routing"),
        VideohubProjektBereich.Sperren      => () => Localization.L("Sperren"),
        _                                   => () => "",
    };

    private static Func<string> ErklaerungVon(VideohubProjektBereich bereich) => bereich switch
    {
        VideohubProjektBereich.Beschriftungen => () => Localization.L("Namen aller Ein- und Ausgänge"),
        VideohubProjektBereich.Routing      => () => Localization.L("Welcher Eingang auf welchem Ausgang liegt"),
        VideohubProjektBereich.Sperren      => () => Localization.L("Gesperrte Ausgänge"),
        _                                   => () => "",
    };
}
