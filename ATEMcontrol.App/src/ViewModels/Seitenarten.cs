using ATEMcontrol.Kern.Geraeteuebersicht;

namespace ATEMcontrol.App.ViewModels;

/// <summary>Die Seiten des Hauptfensters; die erste ist die Startseite.</summary>
public enum Seite
{
    Verbindungen,
    EingaengeUndAusgaenge,
    Macros,
    Multiview,
    SuperSource,
    Tally,
    StreamingUndAufnahme,
    Videohub,
    HyperDeck,
    Tastenbelegung,
    StreamingBridge,
    Uebersicht,
    Sichern,
    Schreibtisch,
}

/// <summary>Die Reiter der SuperSource-Seite.</summary>
public enum SuperSourceReiter
{
    Statisch,
    Animiert,
    Bauen,
}

/// <summary>Die Reiter der HyperDeck-Seite.</summary>
public enum HyperDeckReiter
{
    Steuerung,
    Einschuebe,
    AlleGeraete,
}

/// <summary>Die Lampe einer Tafel.</summary>
public enum Licht
{
    Aus,
    An,
    Uebergang,
    Fehler,
}

/// <summary>Ob ein Gerät etwas kann; solange es nicht gefragt ist, unbekannt.</summary>
public enum Faehigkeit
{
    Unbekannt,
    Ja,
    Nein,
}

/// <summary>Warum der Schreibtisch nichts zeigt.</summary>
public enum SchreibtischLeerGrund
{
    KeinGeraet,
    NichtVerbunden,
    NichtsZuZeigen,
}

/// <summary>Wie der Versuch ausging, das Einrichtungsprogramm zu öffnen.</summary>
public enum AtemSetupAusgang
{
    Gestartet,
    NichtGefunden,
    Fehlgeschlagen,
}

/// <summary>Sichern und Öffnen der Projektdateien.</summary>
public interface IProjektDateidialog
{
    /// <summary>Schreibt den Text in eine gewählte Datei; ihr Name, oder null beim Abbruch.</summary>
    Task<string?> SpeichernUnterAsync(string titel, string vorschlag, string text);

    /// <summary>Liest eine gewählte Datei; null beim Abbruch.</summary>
    Task<GeoeffneteProjektdatei?> OeffnenAsync(string titel);
}

/// <summary>Zeichnet das Blatt der Übersicht als PDF.</summary>
public interface IUebersichtZeichner
{
    byte[] Zeichne(UebersichtBlatt blatt);
}

/// <summary>Sichert das PDF der Übersicht und zeigt es im Ordner.</summary>
public interface IUebersichtDateidialog
{
    Task<GesicherteUebersicht?> SpeichernUnterAsync(string titel, string vorschlag, byte[] inhalt);

    bool KannImOrdnerZeigen { get; }

    void ZeigeImOrdner(string pfad);
}

/// <summary>Das Fenster des Schreibtischs.</summary>
public interface ISchreibtischFenster
{
    void Zeige();

    void Schliesse();
}

/// <summary>Öffnet das Einrichtungsprogramm des Mischers.</summary>
public interface IAtemSetupStarter
{
    AtemSetupErgebnis Starte();
}
