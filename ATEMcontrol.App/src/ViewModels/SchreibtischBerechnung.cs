/*
 * Turns the device's last known routing snapshot and the cabling map into overview rows. It
 * indexes the map by 1-based output number and the input labels by index. Then it walks the routes
 * in ascending output order, skips outputs the settings treat as free, and falls back to numbered
 * names where no name exists. Without a snapshot, the result is empty.
 */
namespace ATEMcontrol.App.ViewModels;

using System.Collections.Generic;

using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.Videohub;

/// Eine Zeile der Schreibtisch-Übersicht: Ausgang, Ziel und die darauf
/// geschaltete Quelle.
public sealed record SchreibtischZeile(int Ausgang, string Ziel, string Quelle);

/// Der reine Teil des Schreibtisch-Fensters: aus dem letzten bekannten Schaltbild des
/// Geräts und der Verkabelung die Übersicht bilden.
public static class SchreibtischBerechnung
{
    public static IReadOnlyList<SchreibtischZeile> Zeilen(
        VideohubSnapshot? stand, IEnumerable<VerkabelungsEintrag> karte)
    {
        if (stand is null)
        {
            return Array.Empty<SchreibtischZeile>();
        }

        // Keyed by 1-based output number; TryAdd keeps the first entry per output, and null names
        // become empty.
        var ausKarte = new Dictionary<int, string>();
        foreach (var eintrag in karte)
        {
            ausKarte.TryAdd(eintrag.Ausgang, (eintrag.Ziel ?? "").Trim());
        }

        var eingaenge = new Dictionary<int, string>();
        foreach (var etikett in stand.InputLabels)
        {
            eingaenge[etikett.Index] = (etikett.Label ?? "").Trim();
        }

        // A sorted map orders the rows by output, and a later route to the same output replaces
        // the earlier one.
        var belegung = new SortedDictionary<int, int>();
        foreach (var route in stand.Routes)
        {
            belegung[route.Output] = route.Input;
        }

        var zeilen = new List<SchreibtischZeile>();
        foreach (var (ausgang, eingang) in belegung)
        {
            // Routes count outputs from 0 and the map from 1. For example, output 0 routed from
            // input 3 with map entry 1 "Monitor" gives the row (1, "Monitor", label of input 3 or
            // "Eingang 4").
            var nummer = ausgang + 1;
            var ziel = ausKarte.TryGetValue(nummer, out var benannt) ? benannt : "";
            if (SchreibtischEinstellungen.IstFrei(ziel))
            {
                continue;
            }
            var name = ziel.Length > 0 ? ziel : Localization.L("Ausgang %@", $"{nummer}");
            var quelleName = eingaenge.TryGetValue(eingang, out var eingangsName) && eingangsName.Length > 0
                ? eingangsName
                : Localization.L("Eingang %@", $"{eingang + 1}");
            zeilen.Add(new SchreibtischZeile(nummer, name, quelleName));
        }

        return zeilen;
    }
}
