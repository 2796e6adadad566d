// Ersatzgerät für die Tests und Versuche dieses Projekts — kein echtes Gerät.
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Geraete;

/// <summary>
/// Ein Videohub auf der Leitung, wie <see cref="VideohubConnection"/> ihn erwartet. Den Stand
/// hält ein <see cref="SimuliertesVideohub"/>; wer eine Sperre gesetzt hat, merkt sich das Gerät.
/// </summary>
public sealed class VideohubGeraet : Blockgeraet
{
    /// <summary>Der Halter jeder Sperre: ihm zeigt sie sich als „O“, allen anderen als „L“.</summary>
    private readonly Dictionary<int, Sitzung> _sperrer = new();

    public VideohubGeraet()
    {
        // Der Simulator nimmt Befehle nur „verbunden“ an; Host und Port übergeht er.
        Hub.ConnectAsync("127.0.0.1", 0);
    }

    public SimuliertesVideohub Hub { get; } = new();

    public override int Standardport => 9990;

    protected override void Begruesse(Sitzung sitzung)
    {
        var stand = Hub.Stand;
        var geraet = stand.Device!;
        // In einem Stück, damit der Client den ganzen Stand mit einem Mal liest.
        sitzung.Schreibe(
            Block("VIDEOHUB DEVICE",
            [
                $"Model name: {geraet.ModelName}",
                $"Video inputs: {geraet.InputCount}",
                $"Video outputs: {geraet.OutputCount}",
            ])
            + Block(sitzung, "INPUT LABELS", stand.InputLabels.Select(e => e.Index.ToString()))
            + Block(sitzung, "OUTPUT LABELS", stand.OutputLabels.Select(a => a.Index.ToString()))
            + Block(sitzung, "VIDEO OUTPUT ROUTING", stand.Routes.Select(w => w.Output.ToString()))
            + Block(sitzung, "VIDEO OUTPUT LOCKS", stand.Locks.Keys.Order().Select(a => a.ToString())));
    }

    protected override string? Anwenden(Sitzung von, string kopf, string zeile)
    {
        if (VideohubProtokollLeser.SplitIndexedLine(zeile) is not var (index, wert))
        {
            return null;
        }
        var gelungen = kopf switch
        {
            "INPUT LABELS" => Gelingt(Hub.SetInputLabelAsync(index, wert)),
            "OUTPUT LABELS" => Gelingt(Hub.SetOutputLabelAsync(index, wert)),
            // Auf einen Ausgang, den eine andere Verbindung gesperrt hat, schaltet der Hub nicht.
            "VIDEO OUTPUT ROUTING" => int.TryParse(wert, out var eingang)
                && (Hub.Stand.Locks.GetValueOrDefault(index) == VideohubLockState.Unlocked || _sperrer.GetValueOrDefault(index) == von)
                && Gelingt(Hub.SetRouteAsync(index, eingang)),
            "VIDEO OUTPUT LOCKS" => Sperren(von, index, wert.FromStatusLetter()),
            _ => false,
        };
        return gelungen ? index.ToString() : null;
    }

    private bool Sperren(Sitzung von, int ausgang, VideohubLockState zustand)
    {
        // Sperren („O“) und freigeben („U“) darf man nur, was frei ist oder einem selbst gehört.
        if (zustand is not (VideohubLockState.OwnedByUs or VideohubLockState.Unlocked)
            || (Hub.Stand.Locks.GetValueOrDefault(ausgang) != VideohubLockState.Unlocked
                && _sperrer.GetValueOrDefault(ausgang) != von)
            || !Gelingt(Hub.SetLockAsync(ausgang, zustand)))
        {
            return false;
        }
        if (zustand == VideohubLockState.OwnedByUs) _sperrer[ausgang] = von;
        else _sperrer.Remove(ausgang);
        return true;
    }

    protected override string Zeile(Sitzung fuer, string kopf, string schluessel)
    {
        var stand = Hub.Stand;
        var index = int.Parse(schluessel);
        return schluessel + " " + kopf switch
        {
            "INPUT LABELS" => stand.InputLabels.First(e => e.Index == index).Label,
            "OUTPUT LABELS" => stand.OutputLabels.First(a => a.Index == index).Label,
            "VIDEO OUTPUT ROUTING" => stand.Routes.First(w => w.Output == index).Input.ToString(),
            // Die eigene Sperre zeigt sich als „O“, eine fremde als „L“.
            _ => stand.Locks[index] == VideohubLockState.OwnedByUs && _sperrer.GetValueOrDefault(index) != fuer
                ? VideohubLockState.LockedByOther.ToStatusLetter()
                : stand.Locks[index].ToStatusLetter(),
        };
    }
}
