using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// Daten und Verhalten, die ein Eingang und ein Ausgang teilen: Nummer,
/// Geräte-Name, eigener Name, Ablehnungs-Markierung und die Übernahme in
/// Geräte-Namen, die sich gegen mitlaufende Eingaben behauptet.
public abstract partial class VideohubPortZeile : ObservableObject
{
    private string _nameImGeraet = "";
    private readonly NamenSendung _sendung = new();

    /// Setzt den Namen am Gerät; wird von den VMs beigesteuert, um Pfad-
    /// und Schreibformat draußen zu halten.
    protected VideohubPortZeile(int nummer,
        Func<VideohubPortZeile, string, Task>? namenSetzen)
    {
        Nummer = nummer;
        // The command reads Name at click time, so a later edit does not change what this click
        // sends.
        NameUebernehmenCommand = new RelayCommand(() =>
        {
            var eingabe = Name;
            // Trimmed input equal to the device name counts as unchanged; the raw input is then
            // also the fallback, so nothing reverts.
            var gleich = eingabe.Trim() == _nameImGeraet;
            // Otherwise the current device name is handed over as the value to fall back to if the
            // write fails.
            _ = _sendung.SendeAsync(eingabe, gleich ? eingabe : _nameImGeraet,
                t => namenSetzen?.Invoke(this, t) ?? Task.CompletedTask);
        });
    }

    public int Nummer { get; }
    /// <summary>
    /// Ports are stored zero-based and shown one-based: Nummer 0 displays as "1".
    /// </summary>
    public string Anzeige => $"{Nummer + 1}";

    /// Name am Gerät, eingeblendet in die Auswahl-Spalte.
    public string NameImGeraet
    {
        get => _nameImGeraet;
        private set
        {
            if (SetProperty(ref _nameImGeraet, value))
                OnPropertyChanged(nameof(Auswahltext));
        }
    }

    public string Auswahltext => NameImGeraet.Length > 0
        ? $"{Nummer + 1} — {NameImGeraet}"
        : $"{Nummer + 1}";

    /// Der eigene Name, Teil der Namensliste dieses Geräts.
    [ObservableProperty]
    private string _name = "";

    /// Schreibfehler des Geräts: das Eingabefeld zeigt das rot umrandet.
    [ObservableProperty]
    private bool _abgelehnt;

    /// Eine Eingabe nach einem Fehlschlag ist eine neue — der Rahmen
    /// weicht wieder grau.
    partial void OnNameChanged(string value) => Abgelehnt = false;

    /// Spiegelt das Gerät: den von ihm zugewiesenen Namen. Eine noch nicht
    /// abgeschickte Eingabe bleibt stehen.
    public void NameVomGeraet(string name)
    {
        // Overwrite the field only if it still showed the old device name or already matches the
        // new one; an edit not yet sent survives.
        if (Name == NameImGeraet || Name.Trim() == name)
            Name = name;
        // The flag clears only once the device reports exactly what the field holds.
        if (Name == name)
            Abgelehnt = false;
        // Set last, because the check above compares against the previous device name.
        NameImGeraet = name;
    }

    public IRelayCommand NameUebernehmenCommand { get; }
}
