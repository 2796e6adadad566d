namespace ATEMcontrol.Kern.Geraeteuebersicht;

using System;
using System.Collections.Generic;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.HyperDeck;
using ATEMcontrol.Kern.Panel;
using ATEMcontrol.Kern.Videohub;

/// <summary>
/// Wie der Inhalt einer Spalte ausgerichtet wird.
/// </summary>
public enum UebersichtAusrichtung
{
    Links,
    Rechts,
}

/// <summary>
/// Eine Spalte einer Tabelle der Geräteübersicht.
/// </summary>
/// <param name="Titel">Die Überschrift der Spalte.</param>
/// <param name="Gewicht">Der Anteil an der Breite der Tabelle.</param>
/// <param name="Ausrichtung">Wie der Inhalt der Spalte ausgerichtet wird.</param>
public sealed record UebersichtSpalte(
    string Titel,
    double Gewicht,
    UebersichtAusrichtung Ausrichtung = UebersichtAusrichtung.Links);

/// <summary>
/// Eine einzelne Tabelle der Geräteübersicht.
/// </summary>
public sealed record UebersichtTabelle(
    string Titel,
    string? Untertitel,
    string? Hinweis,
    IReadOnlyList<UebersichtSpalte> Spalten,
    IReadOnlyList<IReadOnlyList<string>> Zeilen);

/// <summary>
/// Das gesamte Blatt: alle Tabellen der Geräteübersicht und der Zeitpunkt,
/// zu dem es erstellt wurde.
/// </summary>
public sealed record UebersichtBlatt(
    DateTime Erstellt,
    IReadOnlyList<UebersichtTabelle> Tabellen)
{
    /// <summary>
    /// Ein Blatt ohne eine einzige Tabelle.
    /// </summary>
    public bool IstLeer => Tabellen.Count == 0;
}

/// <summary>
/// Eine Zeile des Inhalts: der Text und ob das zugehörige Gerät verbunden ist.
/// </summary>
public sealed record UebersichtInhaltszeile(string Text, bool Verbunden);

/// <summary>
/// Die Angaben des Switchers.
/// </summary>
public sealed record AtemAngaben(
    string Name,
    string Adresse,
    string Modell,
    bool Simulator,
    bool Verbunden,
    IReadOnlyList<SwitcherInput> Eingaenge);

/// <summary>
/// Die Angaben der Videohub-Matrix.
/// </summary>
public sealed record VideohubAngaben(
    string Name,
    string Adresse,
    bool Simulator,
    bool Verbunden,
    VideohubSnapshot Stand);

/// <summary>
/// Die Angaben eines Smart-Control-Panels.
/// </summary>
public sealed record PanelAngaben(
    string Name,
    string Adresse,
    bool Simulator,
    bool Verbunden,
    PanelSnapshot? Stand);

/// <summary>
/// Die Angaben eines HyperDeck-Recorders.
/// </summary>
public sealed record HyperDeckAngaben(
    string Name,
    string Kuerzel,
    bool Simulator,
    bool Verbunden,
    HyperDeckSnapshot? Stand);

/// <summary>
/// Alles, woraus die Übersicht gebaut wird: die Geräte und der Anlass.
/// </summary>
public sealed record UebersichtEingabe(
    DateTime Erstellt,
    IReadOnlyList<AtemAngaben> Atems,
    IReadOnlyList<VideohubAngaben> Videohubs,
    IReadOnlyList<PanelAngaben> Panels,
    IReadOnlyList<HyperDeckAngaben> HyperDecks,
    string Anlass)
{
    /// <summary>
    /// Ob überhaupt ein Gerät angelegt ist.
    /// </summary>
    public bool HatGeraete => Atems.Count > 0 || Videohubs.Count > 0 || Panels.Count > 0 || HyperDecks.Count > 0;
}
