// Ersatzgeräte für die Tests und Versuche dieses Projekts — keine echten Geräte.
//
// Aufruf: dotnet run --project stubs/Geraete [-- GERÄT[:PORT] ...]
// GERÄT ist videohub (9990), panel (9991) oder hyperdeck (9993); ohne Angabe alle drei.
// Alle horchen nur auf 127.0.0.1, bis Strg+C.
using ATEMcontrol.Geraete;

var geraete = new List<Geraet>();
foreach (var angabe in args.Length > 0 ? args : ["videohub", "panel", "hyperdeck"])
{
    var teile = angabe.Split(':');
    Geraet geraet = teile[0].ToLowerInvariant() switch
    {
        "videohub" => new VideohubGeraet(),
        "panel" => new PanelGeraet(),
        "hyperdeck" => new HyperDeckGeraet(),
        _ => throw new ArgumentException($"Unbekanntes Gerät „{teile[0]}“ (videohub, panel, hyperdeck)."),
    };
    var port = geraet.Starte(teile.Length > 1 ? int.Parse(teile[1]) : geraet.Standardport);
    Console.WriteLine($"{teile[0]} horcht auf 127.0.0.1:{port}");
    geraete.Add(geraet);
}

var ende = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    ende.TrySetResult();
};
Console.WriteLine("Beenden mit Strg+C.");
await ende.Task;
foreach (var geraet in geraete)
{
    await geraet.DisposeAsync();
}
