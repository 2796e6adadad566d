using ATEMcontrol.Kern.Simulator;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
///     Das Ende eines Einrichtungs-Versuchs: der Ausgang und dazu ein Satz,
///     etwa warum es nicht ging.
/// </summary>
public sealed record AtemSetupErgebnis(
    AtemSetupAusgang Ausgang,
    string Detail = "");
