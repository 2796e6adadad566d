/*
 * Holds the display state of one slot row in the HyperDeck main window as bindable properties, and
 * turns button commands into calls on callbacks that the owner assigns. Derived flags such as
 * KannAuswaehlen and the Hat… properties are recomputed because the underlying properties raise
 * change notices for them.
 */
using System.Collections.Generic;
using ATEMcontrol.Kern.HyperDeck;
using ATEMcontrol.Kern.Sprache;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// <summary>Wahl fürs Formatieren-Button: wahlweise HFS+ oder exFAT.</summary>
public sealed record DateisystemWahl(HyperDeckFileSystem Wert, string Name)
{
    /// <summary>Anzeige im Auswahlfeld.</summary>
    public override string ToString() => Name;
}

/// <summary>Eine Zeile des HyperDeck-Hauptfensters: ein Einschub mit Zustand,
/// Datenträger, Restzeit und Videoformat, auswählbar und formatierbar.</summary>
public partial class HyperDeckEinschubZeile : ObservableObject
{
    public HyperDeckEinschubZeile(int nummer)
    {
        Nummer = nummer;
        // Property initializers run before the constructor body, so Dateisysteme is already filled
        // here and index 0 exists.
        _dateisystem = Dateisysteme[0];    // HFS+
    }

    public int Nummer { get; }
    public string Titel => Localization.L("Einschub %@", $"{Nummer}");

    /// <summary>
    /// Order matters, because the constructor takes entry 0 as the default.
    /// </summary>
    public IReadOnlyList<DateisystemWahl> Dateisysteme { get; } =
    [
        new(HyperDeckFileSystem.HfsPlus, HyperDeckFileSystem.HfsPlus.DisplayName()),
        new(HyperDeckFileSystem.ExFat, HyperDeckFileSystem.ExFat.DisplayName()),
    ];

    [ObservableProperty] private DateisystemWahl _dateisystem;
    [ObservableProperty] private string _neuerName = "";
    [ObservableProperty] private string _zustand = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KannAuswaehlen))]
    private bool _bereit;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KannAuswaehlen))]
    private bool _istAktiv;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatDatentraeger))]
    private string _datentraeger = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatRestzeit))]
    private string _restzeit = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatVideoformat))]
    private string _videoformat = "";
    [ObservableProperty] private bool _schreibgeschuetzt;
    [ObservableProperty] private double _fuellstand;
    [ObservableProperty] private bool _zeigtFuellstand;
    [ObservableProperty] private bool _fastVoll;
    [ObservableProperty] private bool _imSimulator;

    /// <summary>Datenträger/Restzeit/Format nur zeigen, wenn vorhanden.</summary>
    public bool HatDatentraeger => Datentraeger.Length > 0;
    /// <summary>
    /// An empty Restzeit hides the field; any non-empty text, even a blank, shows it.
    /// </summary>
    public bool HatRestzeit => Restzeit.Length > 0;
    public bool HatVideoformat => Videoformat.Length > 0;

    /// <summary>
    /// Only a ready slot that is not yet active can be chosen; for example, Bereit true and
    /// IstAktiv true gives false. Both source properties notify this one, so the button state
    /// follows either change.
    /// </summary>
    public bool KannAuswaehlen => Bereit && !IstAktiv;

    /// <summary>
    /// While a callback is unset, its command does nothing, because the `?.Invoke` calls skip null.
    /// </summary>
    public System.Action<HyperDeckEinschubZeile>? Auswaehlen { get; set; }
    public System.Action<HyperDeckEinschubZeile>? Formatieren { get; set; }
    public System.Action<HyperDeckEinschubZeile, string>? Nachstellen { get; set; }

    [RelayCommand] private void Waehle() => Auswaehlen?.Invoke(this);
    [RelayCommand] private void Formatiere() => Formatieren?.Invoke(this);

    /// <summary>
    /// The command parameter from the view is passed on unchanged together with this row.
    /// </summary>
    [RelayCommand]
    private void StelleNach(string zustand) => Nachstellen?.Invoke(this, zustand);
}
