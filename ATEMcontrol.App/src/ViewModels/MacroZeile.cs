using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ATEMcontrol.Kern.Sprache;
namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Ein Makro in der Tabelle, und ob es läuft.
/// Gestartet wird nur, was nicht als unvollständig markiert ist.
/// </summary>
public partial class MacroZeile : ObservableObject
{
    /// <summary>Die 0-basierte Fachnummer.</summary>
    public uint Nummer { get; }

    /// <summary>
    /// Drives both the button state and the check inside the command.
    /// </summary>
    public bool KannStarten => !Unvollstaendig;

    /// <summary>
    /// Der Name in der Tabelle; ein Makro ohne eigenen Namen zeigt einen Platzhalter.
    /// </summary>
    public string AnzeigeName => Name.Length > 0 ? Name : Localization.L("Ohne Namen");
    public IRelayCommand StartenCommand { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AnzeigeName))]
    private string _name = "";

    [ObservableProperty]
    private string _beschreibung = "";

    /// <summary>
    /// Ein unvollständiges Makro lässt sich nicht starten.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KannStarten))]
    private bool _unvollstaendig;

    /// <summary>
    /// Ob das Makro gerade läuft.
    /// </summary>
    [ObservableProperty]
    private bool _laeuft;

    public MacroZeile(uint nummer, Action<uint> starten)
    {
        Nummer = nummer;
        StartenCommand = new RelayCommand(() =>
        {
            // Checked again because the command can be executed without consulting CanExecute
            // first.
            if (KannStarten) starten(nummer);
        }, () => KannStarten);
    }

    /// <summary>
    /// Nummer is 0-based but shown 1-based, so slot 0 appears as "1".
    /// </summary>
    public string Anzeige => (Nummer + 1u).ToString();

    partial void OnUnvollstaendigChanged(bool value)
    {
        // Without this, the button would keep its old enabled state after the completeness flag
        // changes.
        StartenCommand.NotifyCanExecuteChanged();
    }
}
