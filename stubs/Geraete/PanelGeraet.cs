// Ersatzgerät für die Tests und Versuche dieses Projekts — kein echtes Gerät.
using ATEMcontrol.Kern.Panel;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Geraete;

/// <summary>
/// Ein Smart Control Panel auf der Leitung, wie <see cref="PanelConnection"/> es erwartet. Den
/// Stand hält ein <see cref="SimuliertesPanel"/>.
/// </summary>
public sealed class PanelGeraet : Blockgeraet
{
    private static readonly string[] Tastenbloecke =
        ["BUTTON KIND", "BUTTON LABEL", .. PanelLevelExtensions.AllCases.Select(e => e.BlockName()), "BUTTON REMOTE"];

    public PanelGeraet()
    {
        // Der Simulator nimmt Befehle nur „verbunden“ an; Host und Port übergeht er.
        Panel.ConnectAsync("127.0.0.1", 0);
    }

    public SimuliertesPanel Panel { get; } = new();

    public override int Standardport => PanelPorts.Default;

    protected override void Begruesse(Sitzung sitzung)
    {
        var stand = Panel.Stand;
        var geraet = stand.Device!;
        var tasten = stand.Buttons.Select(t => t.Index.ToString()).ToList();
        // In einem Stück, damit der Client den ganzen Stand mit einem Mal liest.
        sitzung.Schreibe(
            Block("SMART DEVICE",
            [
                $"Model: {geraet.Model}",
                $"Label: {geraet.Label}",
                $"Hostname: {geraet.Hostname}",
                $"Unique ID: {geraet.UniqueId}",
                $"Input count: {geraet.InputCount}",
                $"Inputs across: {geraet.InputsAcross}",
                $"Inputs down: {geraet.InputsDown}",
                $"Output count: {geraet.OutputCount}",
                $"Operation mode: {geraet.OperationMode}",
            ])
            + Block(sitzung, "SETTINGS", ["Take mode", "Backlight", "Destination backlight", "Control mode"])
            + Block("NETWORK",
            [
                $"Videohub address: {stand.Router.Address}",
                $"Videohub port: {stand.Router.Port}",
                $"Videohub status: {stand.Router.Status}",
            ])
            + string.Concat(Tastenbloecke.Select(kopf => Block(sitzung, kopf, tasten))));
    }

    protected override string? Anwenden(Sitzung von, string kopf, string zeile)
    {
        if (kopf == "SETTINGS")
        {
            var teiler = zeile.IndexOf(": ", StringComparison.Ordinal);
            if (teiler < 0 || !int.TryParse(zeile[(teiler + 2)..], out var wert))
            {
                return null;
            }
            var name = zeile[..teiler];
            var aufgabe = name switch
            {
                "Take mode" => Panel.SetTakeModeAsync(wert),
                "Backlight" => Panel.SetBacklightAsync(wert),
                "Destination backlight" => Panel.SetDestinationBacklightAsync(wert),
                _ => null,
            };
            return Gelingt(aufgabe) ? name : null;
        }

        if (VideohubProtokollLeser.SplitIndexedLine(zeile) is not var (index, text))
        {
            return null;
        }
        // Nur Art und Anschluss lassen sich am Simulator setzen; alles andere lehnt das Gerät ab.
        var gesetzt = kopf == "BUTTON KIND"
            ? Panel.SetButtonKindAsync(index, PanelButtonKindExtensions.FromRawLine(text))
            : Ebene(kopf) is { } ebene && int.TryParse(text, out var port)
                ? Panel.SetButtonPortAsync(index, ebene, port)
                : null;
        return Gelingt(gesetzt) ? index.ToString() : null;
    }

    protected override string Zeile(Sitzung fuer, string kopf, string schluessel)
    {
        var stand = Panel.Stand;
        if (kopf == "SETTINGS")
        {
            return schluessel + ": " + schluessel switch
            {
                "Take mode" => stand.Settings.TakeMode.ToString(),
                "Backlight" => stand.Settings.Backlight.ToString(),
                "Destination backlight" => stand.Settings.DestinationBacklight.ToString(),
                _ => stand.Settings.ControlMode,
            };
        }

        var taste = stand.Buttons.First(t => t.Index == int.Parse(schluessel));
        return schluessel + " " + kopf switch
        {
            "BUTTON KIND" => taste.Kind.RawValue(),
            "BUTTON LABEL" => taste.Label,
            "BUTTON REMOTE" => taste.Remote.ToString(),
            _ => taste.Port(Ebene(kopf)!.Value).ToString(),
        };
    }

    private static PanelLevel? Ebene(string kopf) =>
        PanelLevelExtensions.AllCases.Where(e => e.BlockName() == kopf).Select(e => (PanelLevel?)e).FirstOrDefault();
}
