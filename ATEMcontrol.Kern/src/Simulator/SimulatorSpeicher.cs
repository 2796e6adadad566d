/*
 * Keeps the simulator's virtual device states as indented JSON files in one folder, named either
 * by a bare kind ("atem", "videohub", "panel") or by a kind plus a device Guid such as
 * "hyperdeck-" followed by 32 hex digits. Every read, write and delete goes through Pfad, so all
 * files sit directly in Ordner with a ".json" suffix. Reads yield null and writes or deletes do
 * nothing when anything fails. UebernimmAltstaende moves bare-named files to the simulator Guid of
 * their kind and records each device with its model in the Merkzettel lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ATEMcontrol.Kern.Einstellungen;

namespace ATEMcontrol.Kern.Simulator;

/// <summary>
/// Der virtuelle Gerätezustand des Simulators - je Gerät eine JSON-Datei im Simulator-Ordner.
/// </summary>
public sealed class SimulatorSpeicher
{
    /// <summary>
    /// Shared by Lies and Schreib so that enums are read back from the same string form they were
    /// written in; null properties are left out of the file entirely.
    /// </summary>
    private static readonly JsonSerializerOptions Format = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Der Ordner, in dem die Zustandsdateien liegen.</summary>
    public string Ordner { get; }

    public SimulatorSpeicher(string? ordner = null) => Ordner = ordner ?? StandardOrdner();

    public static string StandardOrdner()
    {
        var basis = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // When ApplicationData comes back empty, the user profile's ".config" folder stands in, so
        // the result is always "<base>/ATEMcontrol/simulator".
        if (string.IsNullOrEmpty(basis)) basis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(basis, "ATEMcontrol", "simulator");
    }
    /// <summary>
    /// These bare-name reads and writes use the files that UebernimmAltstaende later moves under a
    /// device Guid.
    /// </summary>
    public SimulierterAtem.ArbeitsStand? AtemStand() => Lies<SimulierterAtem.ArbeitsStand>("atem");
    public Videohub.VideohubSnapshot? VideohubStand() => Lies<Videohub.VideohubSnapshot>("videohub");
    public Panel.PanelSnapshot? PanelStand() => Lies<Panel.PanelSnapshot>("panel");

    /// <summary>HyperDeck eines Geräts.</summary>
    public HyperDeck.HyperDeckSnapshot? HyperDeckStand(Guid kennung)
        => Lies<HyperDeck.HyperDeckSnapshot>($"hyperdeck-{kennung:N}");

    /// <summary>ATEM eines Geräts.</summary>
    public SimulierterAtem.ArbeitsStand? AtemStand(Guid kennung) => Lies<SimulierterAtem.ArbeitsStand>($"atem-{kennung:N}");

    /// <summary>Videohub eines Geräts.</summary>
    public Videohub.VideohubSnapshot? VideohubStand(Guid kennung) => Lies<Videohub.VideohubSnapshot>($"videohub-{kennung:N}");

    /// <summary>SmartControl eines Geräts.</summary>
    public Panel.PanelSnapshot? PanelStand(Guid kennung) => Lies<Panel.PanelSnapshot>($"panel-{kennung:N}");

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so a keyed file name has the form
    /// "atem-" plus those digits plus ".json".
    /// </summary>
    public void SchreibHyperDeck(Guid kennung, HyperDeck.HyperDeckSnapshot stand) => Schreib($"hyperdeck-{kennung:N}", stand);
    public void SchreibAtem(Guid kennung, SimulierterAtem.ArbeitsStand stand) => Schreib($"atem-{kennung:N}", stand);
    public void SchreibVideohub(Guid kennung, Videohub.VideohubSnapshot stand) => Schreib($"videohub-{kennung:N}", stand);
    public void SchreibPanel(Guid kennung, Panel.PanelSnapshot stand) => Schreib($"panel-{kennung:N}", stand);

    public void SchreibAtem(SimulierterAtem.ArbeitsStand stand) => Schreib("atem", stand);
    public void SchreibVideohub(Videohub.VideohubSnapshot stand) => Schreib("videohub", stand);
    public void SchreibPanel(Panel.PanelSnapshot stand) => Schreib("panel", stand);

    public void Loesche(string name)
    {
        // Any failure, including a locked file, is ignored, so callers cannot tell whether the
        // file is gone.
        try { File.Delete(Pfad(name)); } catch (Exception) { }
    }
    public void LoescheHyperDeck(Guid kennung) => Loesche($"hyperdeck-{kennung:N}");

    public void LoescheAtem(Guid kennung) => Loesche($"atem-{kennung:N}");
    public void LoescheVideohub(Guid kennung) => Loesche($"videohub-{kennung:N}");
    public void LoeschePanel(Guid kennung) => Loesche($"panel-{kennung:N}");

    public bool Gibt(string name) => File.Exists(Pfad(name));

    /// <summary>
    /// The art must be the file prefix ("atem", "panel", …), not the Merkzettel kind, because it
    /// builds the same name as the keyed methods.
    /// </summary>
    public bool Gibt(string art, Guid kennung) => File.Exists(Pfad($"{art}-{kennung:N}"));

    /// <summary>
    /// Übernimmt ältere Zustandsdateien ohne Kennung für die Simulator-Geräte: jede Art
    /// wird unter der Simulator-Kennung abgelegt und, falls noch nicht vorhanden, mit
    /// ihrem Modell in den Merkzettel eingetragen.
    /// </summary>
    public Einstellungen.Merkzettel UebernimmAltstaende(Einstellungen.Merkzettel merkzettel)
    {
        try
        {
            // Each device list is migrated independently with a limit of 4 entries; SmartControls
            // use the kind "smartControl" for their Guid but "panel" as file prefix.
            return merkzettel with
            {
                Atems = Uebernimm("atem", "atem", 4, merkzettel.Atems, datei =>
                {
                    var stand = Lies<SimulierterAtem.ArbeitsStand>(datei);
                    // Returning null tells Uebernimm to leave both the list and the file
                    // untouched.
                    return stand == null ? null : AtemModelle.Nach(stand.Ausstattung.ModellName).Name;
                }),
                Videohubs = Uebernimm("videohub", "videohub", 4, merkzettel.Videohubs, datei =>
                {
                    var stand = Lies<Videohub.VideohubSnapshot>(datei);
                    if (stand == null) return null;
                    var geraet = stand.Device;
                    // A snapshot without Device still migrates, using the default Videohub model.
                    return (geraet != null ? VideohubModelle.Passend(geraet) : VideohubModelle.Voreinstellung).Name;
                }),
                SmartControls = Uebernimm("smartControl", "panel", 4, merkzettel.SmartControls, datei =>
                {
                    var stand = Lies<Panel.PanelSnapshot>(datei);
                    if (stand == null) return null;
                    var geraet = stand.Device;
                    // A missing or empty model string falls back to the default panel model.
                    var modell = geraet != null && !string.IsNullOrEmpty(geraet.Model)
                        ? PanelModelle.Nach(geraet.Model)
                        : PanelModelle.Voreinstellung;
                    return modell.Name;
                }),
            };
        }
        // Geht etwas schief, bleibt der Merkzettel, wie er war.
        catch (Exception) { return merkzettel; }
    }

    /// <summary>
    /// Legt die Datei einer Geräteart unter der Simulator-Kennung ab und trägt das Gerät
    /// mit dem Modell aus dem Stand in die Liste ein, wenn es dort noch fehlt.
    /// </summary>
    private IReadOnlyList<Einstellungen.GeraetEintrag> Uebernimm(string art, string dateiart, int hoechstzahl,
        IReadOnlyList<Einstellungen.GeraetEintrag> liste, Func<string, string?> modellAus)
    {
        try
        {
            var kennung = Einstellungen.Merkzettel.SimulatorKennung(art);
            // Ist die Liste voll und das Gerät noch nicht darin, bleibt alles, wie es ist.
            var hatEigene = liste.Any(e => e.Kennung == kennung);
            // The limit only blocks adding: a list that already holds the simulator Guid is
            // migrated even when it has 4 or more entries.
            if (!hatEigene && liste.Count >= hoechstzahl)
                return liste;

            var geraetelDatei = $"{dateiart}-{kennung:N}";
            var geraetelPfad = Pfad(geraetelDatei);
            var altPfad = Pfad(dateiart);

            string benutztDatei;
            // The keyed file wins; if both files exist, the bare file stays where it is.
            if (File.Exists(geraetelPfad))
                benutztDatei = geraetelDatei;
            else if (File.Exists(altPfad))
                benutztDatei = dateiart;
            else
                return liste;

            // Unreadable content stops here, before any file is moved.
            var name = modellAus(benutztDatei);
            if (name == null) return liste;

            // No overwrite: if a keyed file appeared since the check above, Move throws and the
            // catch returns the list unchanged.
            if (benutztDatei == dateiart)
                File.Move(altPfad, geraetelPfad, overwrite: false);

            // With an existing entry the list is returned as is even though the file may just have
            // been moved; a new entry carries only Kennung and SimModell.
            return hatEigene
                ? liste
                : [.. liste, new Einstellungen.GeraetEintrag { Kennung = kennung, SimModell = name }];
        }
        catch (Exception)
        {
            return liste;
        }
    }

    private string Pfad(string name) => Path.Combine(Ordner, name + ".json");

    private T? Lies<T>(string name) where T : class
    {
        try
        {
            var pfad = Pfad(name);
            // A missing file and, via the catch, unreadable or malformed JSON both give null; a
            // file holding the JSON literal null does too.
            if (!File.Exists(pfad)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(pfad), Format);
        }
        catch (Exception) { return null; }
    }

    private void Schreib<T>(string name, T stand)
    {
        // Erst in eine Nebendatei schreiben und dann umbenennen, damit nie eine halb
        // geschriebene Datei gelesen wird.
        try
        {
            // Creates the folder on first write, so reads before any write simply find no file.
            Directory.CreateDirectory(Ordner);
            var pfad = Pfad(name);
            var neu = pfad + ".neu";
            File.WriteAllText(neu, JsonSerializer.Serialize(stand, Format));
            // Replacing an existing target is required here, since every later save of the same
            // device reuses the same name.
            File.Move(neu, pfad, overwrite: true);
        }
        catch (Exception) { }
    }
}
