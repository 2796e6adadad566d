/*
 * A view-model row for one router output. It mirrors the input and lock the device reports, and
 * sends the user's input choice and lock toggles through callbacks passed to the constructor.
 * VomGeraet sets the selection under a guard flag so that the change handler does not echo it
 * back. A user selection goes through OnGewaehlterEingangChanged to SendeEingangAsync, and a
 * rejected switch restores the reported input.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Videohub;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static ATEMcontrol.Kern.Sprache.Localization;

namespace ATEMcontrol.App.ViewModels;

/// Ein Ausgang: zeigt, was auf ihm liegt und wer ihn sperrt.
public partial class AusgangZeile : VideohubPortZeile
{
    /// <summary>
    /// Takes the output number and the input number, and returns whether the switch succeeded. If
    /// it is null, the choice is never sent.
    /// </summary>
    private readonly Func<int, int, Task<bool>>? _quelleSetzen;
    private readonly Func<int, VideohubLockState, Task>? _sperreSetzen;
    /// <summary>
    /// True only while ZeigeEingangImGeraet sets the selection, so the change handler ignores that
    /// assignment.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// The input the device last reported, or null if it reported none.
    /// </summary>
    private int? _eingangImGeraet;

    public AusgangZeile(int nummer,
        ObservableCollection<EingangZeile> moeglicheEingaenge,
        Func<VideohubPortZeile, string, Task>? namenSetzen = null,
        Func<int, int, Task<bool>>? quelleSetzen = null,
        Func<int, VideohubLockState, Task>? sperreSetzen = null)
        : base(nummer, namenSetzen)
    {
        MoeglicheEingaenge = moeglicheEingaenge;
        _quelleSetzen = quelleSetzen;
        _sperreSetzen = sperreSetzen;
    }

    /// Die Eingänge, die dieser Ausgang zeigen kann.
    public ObservableCollection<EingangZeile> MoeglicheEingaenge { get; }

    [ObservableProperty]
    private EingangZeile? _gewaehlterEingang;

    /// Was der Videohub für diesen Ausgang meldet.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SperreText), nameof(VonUns), nameof(KannSchalten))]
    [NotifyCanExecuteChangedFor(nameof(SperreUmschaltenCommand))]
    private VideohubLockState _sperre;

    /// <summary>
    /// Anything other than a lock by another client, including unknown values, allows switching.
    /// </summary>
    public bool KannSchalten => Sperre != VideohubLockState.LockedByOther;
    public bool VonUns => Sperre == VideohubLockState.OwnedByUs;

    public string SperreText => Sperre switch
    {
        VideohubLockState.Unlocked => L("Frei"),
        VideohubLockState.OwnedByUs => L("Von uns gesperrt"),
        VideohubLockState.LockedByOther => L("Gesperrt (anderer Client)"),
        _ => L("Unbekannt"),
    };

    /// Spiegelt das Gerät: die Eingangsbelegung und die Sperre. Die
    /// Auswahl zeigt danach, was das Gerät meldet.
    public void VomGeraet(string name, int? eingang, VideohubLockState sperre)
    {
        NameVomGeraet(name);
        _eingangImGeraet = eingang;
        ZeigeEingangImGeraet();
        Sperre = sperre;
    }

    private void ZeigeEingangImGeraet()
    {
        _laedt = true;
        try
        {
            // If the reported number is not among MoeglicheEingaenge, FirstOrDefault yields null
            // and the selection clears.
            GewaehlterEingang = _eingangImGeraet is { } e
                ? MoeglicheEingaenge.FirstOrDefault(x => x.Nummer == e)
                : null;
        }
        finally
        {
            // Resetting in finally keeps later user choices from being ignored if a change handler
            // throws.
            _laedt = false;
        }
    }

    /// Schaltet den Ausgang; schlägt das fehl, zeigt die Auswahl wieder,
    /// was tatsächlich liegt.
    private async Task SendeEingangAsync(EingangZeile ziel)
    {
        if (_quelleSetzen is not null && !await _quelleSetzen(Nummer, ziel.Nummer))
            ZeigeEingangImGeraet();
    }

    /// <summary>
    /// Sends Unlocked when we own the lock, otherwise OwnedByUs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(KannSchalten))]
    private Task SperreUmschalten() => _sperreSetzen is null
        ? Task.CompletedTask
        : _sperreSetzen(Nummer,
            VonUns ? VideohubLockState.Unlocked : VideohubLockState.OwnedByUs);

    partial void OnGewaehlterEingangChanged(EingangZeile? value)
    {
        // For example, if the device reports input 3 and the user picks 3, nothing is sent.
        if (_laedt || value is null || value.Nummer == _eingangImGeraet)
            return;
        // The task is discarded, so the handler returns without waiting for the device.
        _ = SendeEingangAsync(value);
    }
}
