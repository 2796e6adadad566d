using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Videohub;
using static ATEMcontrol.Kern.Sprache.Localization;

namespace ATEMcontrol.Kern.Projekt;

/// <summary>Liest Beschriftungen, Routing und Sperren aus einem Videohub in ein <see cref="VideohubProjekt"/>
/// und überträgt ein solches Projekt wieder.
/// <para>Das Übertragen prüft gegen den aktuellen Stand des Geräts, was sich geändert hat, und schreibt nur diese
/// Stellen. Ports, die das Gerät nicht hat, und fremde Sperren erscheinen im <see cref="ProjektBericht"/> als
/// „übersprungen", Fehler einzelner Stellen als Problem — statt alles abzubrechen.</para></summary>
public static class VideohubProjektDienst
{
    /// <summary>Liest die gewählten Bereiche aus dem Stand des <paramref name="client"/> in ein Projekt.</summary>
    public static VideohubProjekt Erstellen(IVideohubClient client, string geraetName, string geraetAdresse, IEnumerable<VideohubProjektBereich> bereiche)
    {
        // The snapshot is already held by the client, so nothing is read from the device here.
        var stand = client.CurrentSnapshot;
        var gewaehlt = bereiche.ToHashSet();
        // Areas not chosen stay null, so the file holds no such section.
        var mitBeschriftungen = gewaehlt.Contains(VideohubProjektBereich.Beschriftungen);
        return new VideohubProjekt
        {
            GeraetName = geraetName, GeraetAdresse = geraetAdresse,
            Eingangsbeschriftungen = mitBeschriftungen ? stand.InputLabels.Select(ProjektPortLabel.AusPortLabel).ToList() : null,
            Ausgangsbeschriftungen = mitBeschriftungen ? stand.OutputLabels.Select(ProjektPortLabel.AusPortLabel).ToList() : null,
            Routen = gewaehlt.Contains(VideohubProjektBereich.Routing) ? stand.Routes.Select(ProjektRoute.AusRoute).ToList() : null,
            Sperren = gewaehlt.Contains(VideohubProjektBereich.Sperren) ? VideohubProjekt.AusSperrenNachAusgang(stand.Locks) : null,
        };
    }

    /// <summary>Überträgt die gespeicherten Werte des Projekts zurück auf das verbundene <paramref name="client"/>.
    /// <para>Geschrieben wird nur, was vom aktuellen Stand abweicht.</para></summary>
    public static async Task<ProjektBericht> ZurueckspielenAsync(IVideohubClient client, VideohubProjekt projekt, IEnumerable<VideohubProjektBereich> bereiche)
    {
        var bericht = new ProjektBericht();
        // A missing connection is reported in the result instead of thrown, so callers always get
        // a report back.
        if (!client.ConnectionState.IstVerbunden)
        {
            bericht.Probleme.Add(L("Nicht verbunden — es wurde nichts übertragen."));
            return bericht;
        }

        var stand = client.CurrentSnapshot;
        var gewaehlt = bereiche.ToHashSet();
        if (gewaehlt.Contains(VideohubProjektBereich.Beschriftungen))
        {
            if (projekt.Eingangsbeschriftungen is { } eingaenge)
            {
                await BeschriftungenAsync(eingaenge, stand.InputLabels, "Eingang", client.SetInputLabelAsync, bericht);
            }
            if (projekt.Ausgangsbeschriftungen is { } ausgaenge)
            {
                await BeschriftungenAsync(ausgaenge, stand.OutputLabels, "Ausgang", client.SetOutputLabelAsync, bericht);
            }
        }
        if (gewaehlt.Contains(VideohubProjektBereich.Routing) && projekt.Routen is { } routen)
        {
            await RoutingAsync(client, routen, stand, bericht);
        }
        if (gewaehlt.Contains(VideohubProjektBereich.Sperren) && projekt.Sperren is not null)
        {
            await SperrenAsync(client, projekt.SperrenNachAusgang(), stand, bericht);
        }
        return bericht;
    }

    /// <summary>Benennt alle Ein- und Ausgänge in „Input n“ und „Output n“ um und schaltet, wenn gewünscht,
    /// jeden Ausgang auf den Eingang mit derselben Nummer.</summary>
    public static async Task<ProjektBericht> GrundzustandAsync(IVideohubClient client, bool routingAuch)
    {
        var bericht = new ProjektBericht();
        if (!client.ConnectionState.IstVerbunden)
        {
            bericht.Probleme.Add(L("Nicht verbunden — es wurde nichts geändert."));
            return bericht;
        }

        var stand = client.CurrentSnapshot;
        // The basic state is written as a project of its own, so the same compare-and-write path
        // sends only the names and routes that differ.
        var eingaenge = stand.InputLabels.Select(e => new ProjektPortLabel { Index = e.Index, Label = $"Input {e.Index + 1}" }).ToList();
        var ausgaenge = stand.OutputLabels.Select(a => new ProjektPortLabel { Index = a.Index, Label = $"Output {a.Index + 1}" }).ToList();
        await BeschriftungenAsync(eingaenge, stand.InputLabels, "Eingang", client.SetInputLabelAsync, bericht);
        await BeschriftungenAsync(ausgaenge, stand.OutputLabels, "Ausgang", client.SetOutputLabelAsync, bericht);
        if (routingAuch)
        {
            // An output without an input of the same number is reported as skipped by RoutingAsync.
            var routen = stand.Routes.Select(r => new ProjektRoute { Output = r.Output, Input = r.Output }).ToList();
            await RoutingAsync(client, routen, stand, bericht);
        }
        return bericht;
    }

    /// <summary>Ports are matched by index; a name is cut to what the device takes, and the cut is reported
    /// while the shortened name is still written.</summary>
    private static async Task BeschriftungenAsync(
        IReadOnlyList<ProjektPortLabel> gespeicherte, IReadOnlyList<VideohubPortLabel> aktuell, string art,
        Func<int, string, Task> setzen, ProjektBericht bericht)
    {
        var nachNummer = aktuell.ToDictionary(p => p.Index, p => p.Label);
        foreach (var gespeichert in gespeicherte)
        {
            var nummer = gespeichert.Index;
            // Port numbers are zero-based internally and shown one-based in the report.
            var was = $"{art} {nummer + 1}";
            if (!nachNummer.TryGetValue(nummer, out var jetzt))
            {
                bericht.NenneUebersprungen(Fehlt(was)); continue;
            }
            var name = ProjektNamen.Gekuerzt(gespeichert.Label, VideohubLabelLimits.LabelMaxLength, out var gekuerzt);
            if (gekuerzt) { bericht.Uebersprungen.Add(ProjektNamen.Hinweis(was, "Name", VideohubLabelLimits.LabelMaxLength, name)); }
            if (jetzt != name && await VersucheAsync(bericht, was, () => setzen(nummer, name)))
            {
                bericht.Geaendert.Add($"{was}: „{name}“");
            }
        }
    }

    private static async Task RoutingAsync(IVideohubClient client, IReadOnlyList<ProjektRoute> routen, VideohubSnapshot stand, ProjektBericht bericht)
    {
        var aktuell = stand.Routes.ToDictionary(r => r.Output, r => r.Input);
        var eingaenge = stand.InputLabels.Select(e => e.Index).ToHashSet();
        foreach (var route in routen)
        {
            var was = $"Ausgang {route.Output + 1}";
            if (!aktuell.TryGetValue(route.Output, out var jetzt)) { bericht.NenneUebersprungen(Fehlt(was)); continue; }
            if (!eingaenge.Contains(route.Input)) { bericht.NenneUebersprungen(Fehlt($"Eingang {route.Input + 1}")); continue; }
            if (jetzt != route.Input && await VersucheAsync(bericht, was, () => client.SetRouteAsync(route.Output, route.Input)))
            {
                bericht.Geaendert.Add($"{was} ← Eingang {route.Input + 1}");
            }
        }
    }

    /// <summary>Nur die eigene Sperre oder keine wird gesendet; eine fremde Sperre lässt sich nicht herstellen.</summary>
    private static async Task SperrenAsync(IVideohubClient client, IReadOnlyDictionary<int, VideohubLockState> sperren, VideohubSnapshot stand, ProjektBericht bericht)
    {
        var ausgaenge = stand.Routes.Select(r => r.Output).ToHashSet();
        foreach (var (ausgang, soll) in sperren)
        {
            var was = $"Ausgang {ausgang + 1}";
            if (!ausgaenge.Contains(ausgang)) { bericht.NenneUebersprungen(Fehlt(was)); continue; }
            if (soll is not (VideohubLockState.OwnedByUs or VideohubLockState.Unlocked))
            {
                bericht.NenneUebersprungen(was + ": " + L("fremde Sperre wird nicht übertragen")); continue;
            }
            // A lock missing from the snapshot counts as unlocked.
            var jetzt = stand.Locks.TryGetValue(ausgang, out var zustand) ? zustand : VideohubLockState.Unlocked;
            // Die Sperre eines anderen Clients bleibt, wie sie ist.
            if (jetzt == VideohubLockState.LockedByOther) { bericht.NenneUebersprungen(was + ": " + L("Gesperrt (anderer Client)")); continue; }
            if (jetzt != soll && await VersucheAsync(bericht, was, () => client.SetLockAsync(ausgang, soll)))
            {
                bericht.Geaendert.Add(was + ": " + (soll == VideohubLockState.OwnedByUs ? L("gesperrt") : L("entsperrt")));
            }
        }
    }

    private static string Fehlt(string port) => L("%@ gibt es an diesem Gerät nicht", port);

    /// <summary>Führt eine Stelle aus und sammelt den Fehler statt das Ganze abzubrechen.</summary>
    private static async Task<bool> VersucheAsync(ProjektBericht bericht, string was, Func<Task> arbeit)
    {
        try { await arbeit(); return true; }
        catch (Exception fehler) { bericht.Probleme.Add($"{was} — {fehler.Message}"); return false; }
    }
}
