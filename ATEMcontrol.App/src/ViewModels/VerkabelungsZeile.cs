/*
 * Holds an output number and its editable destination name, and calls the owner's callback
 * whenever Ziel changes.
 */
namespace ATEMcontrol.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

/// Eine Verkabelungs-Zeile (Ausgang → Ziel-Bezeichnung).
public sealed partial class VerkabelungsZeile : ObservableObject
{
    private readonly Action _geaendert;

    [ObservableProperty]
    private string _ziel;

    public int Ausgang { get; }
    public string Anzeige => $"{Ausgang}";

    public VerkabelungsZeile(int ausgang, string ziel, Action geaendert)
    {
        Ausgang = ausgang;
        // Setting the field directly keeps the initial value from triggering the callback.
        _ziel = ziel;
        _geaendert = geaendert;
    }

    partial void OnZielChanged(string value) => _geaendert?.Invoke();
}
