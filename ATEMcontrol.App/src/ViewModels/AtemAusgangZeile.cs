using System; using System.Collections.ObjectModel;
using System.Linq; using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Eine Zeile der Ausgangstabelle: Namen, Kurzname und ausgewählte Quelle.
/// Eine Auswahl im Feld setzt die Quelle im Gerät; was das Gerät meldet,
/// wird übernommen, ohne erneut gesendet zu werden.
/// </summary>
public partial class AtemAusgangZeile : ObservableObject
{
    public long Nummer { get; }

    /// <summary>Die wählbaren Quellen.</summary>
    public ObservableCollection<QuellenZeile> MoeglicheQuellen { get; }

    /// <summary>Der lange Name.</summary>
    [ObservableProperty]
    private string _name = "";

    /// <summary>Die ausgewählte Quelle, eine Zeile aus MoeglicheQuellen.</summary>
    [ObservableProperty]
    private QuellenZeile? _gewaehlteQuelle;

    /// <summary>Der Kurzname.</summary>
    [ObservableProperty]
    private string _kurzName = "";

    /// <summary>Zuletzt vom Mischer gemeldete Namen.</summary>
    public string NameImMischer { get; private set; } = "";
    public string KurzNameImMischer { get; private set; } = "";

    private readonly NamenSendung _langSendung = new();
    private readonly NamenSendung _kurzSendung = new();
    private readonly Action<long, long>? _quelleSetzen;
    private bool _laedt;

    public IRelayCommand NameUebernehmenCommand { get; }
    public IRelayCommand KurzNameUebernehmenCommand { get; }

    /// <param name="namenSetzen">Die Über­nahme setzt den Namen im Mischer.</param>
    /// <param name="quelleSetzen">Die Auswahl setzt die Quelle im Gerät.</param>
    public AtemAusgangZeile(
        long nummer,
        ObservableCollection<QuellenZeile> moeglicheQuellen,
        Func<long, string, bool, Task>? namenSetzen = null,
        Action<long, long>? quelleSetzen = null)
    {
        Nummer = nummer;
        MoeglicheQuellen = moeglicheQuellen;
        // Stored because the source is sent from OnGewaehlteQuelleChanged, not from a command.
        _quelleSetzen = quelleSetzen;
        NameUebernehmenCommand = new RelayCommand(() =>
            _langSendung.SendeAsync(
                Name, NameImMischer,
                text => namenSetzen?.Invoke(nummer, text, true) ?? Task.CompletedTask));
        KurzNameUebernehmenCommand = new RelayCommand(() =>
            _kurzSendung.SendeAsync(
                KurzName, KurzNameImMischer,
                text => namenSetzen?.Invoke(nummer, text, false) ?? Task.CompletedTask));
    }

    /// <summary>Die vom Mischer gemeldeten Werte übernehmen.</summary>
    public void VomMischer(string name, string kurzName, long quelle)
    {
        // Keeps unsent edits. Compares against the old device name, so it runs before the updates
        // below. For example, if the operator changed "Out 1" to "Studio" and the device reports
        // "Out A", the field keeps "Studio".
        if (Name == NameImMischer) Name = name;
        if (KurzName == KurzNameImMischer) KurzName = kurzName;
        NameImMischer = name;
        KurzNameImMischer = kurzName;

        // Marks the selection as coming from the device, so the change handler does not send it
        // back.
        _laedt = true;
        try
        {
            // An unknown source number gives null. That clears the selection, and the handler
            // sends nothing for null.
            GewaehlteQuelle = MoeglicheQuellen.FirstOrDefault(q => q.Nummer == quelle);
        }
        finally
        {
            // Reset in finally so that later operator selections are sent even if the assignment
            // throws.
            _laedt = false;
        }
    }

    public string Anzeige => Nummer.ToString();

    partial void OnGewaehlteQuelleChanged(QuellenZeile? value)
    {
        // Skips values reported by the device and a cleared selection. Only operator choices reach
        // the device.
        if (_laedt || value is null) return; // vom Gerät gemeldet
        _quelleSetzen?.Invoke(Nummer, value.Nummer);
    }
}
