using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// <summary>Eine Zeile der Clip-Liste eines Medienspeichers: Nummer, Name,
/// Dauer.</summary>
public partial class HyperDeckClipZeile : ObservableObject
{
    public HyperDeckClipZeile(int nummer) => Nummer = nummer;

    public int Nummer { get; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _dauer = "";
    /// <summary>Dieser Clip ist gerade der aktuelle.</summary>
    [ObservableProperty] private bool _istAktuell;

    /// <summary>Clip-Nummer als Anzeigetext.</summary>
    public string Anzeige => $"{Nummer}";

    /// <summary>
    /// Set by the owner; while null, the cue command does nothing. The clip is passed by its
    /// number, not by this row.
    /// </summary>
    public System.Action<int>? Bereitstellen { get; set; }
    public System.Action<int>? Abspielen { get; set; }

    /// <summary>
    /// The generated command is StelleBereitCommand; it only forwards the number, the recorder is
    /// addressed by the callback.
    /// </summary>
    [RelayCommand] private void StelleBereit() => Bereitstellen?.Invoke(Nummer);
    [RelayCommand] private void Spiele() => Abspielen?.Invoke(Nummer);
}
