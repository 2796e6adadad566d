using System; using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input; using ATEMcontrol.Kern.Atem;
namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Eine Quelle des Mischers mit ihren Namen; die Namen lassen sich im Fenster
/// bearbeiten und an den Mischer übernehmen.
/// </summary>
public partial class QuellenZeile : ObservableObject
{
    public long Nummer { get; }

    public SwitcherPortType PortArt { get; set; }
        = SwitcherPortType.External;

    [ObservableProperty] private bool _aufProgramm;
    [ObservableProperty] private bool _aufVorschau;
    /// <summary>Der lange Name.</summary>
    [ObservableProperty]
    private string _name = "";

    /// <summary>Der Kurzname.</summary>
    [ObservableProperty]
    private string _kurzName = "";

    /// <summary>Die Art der Quelle.</summary>
    [ObservableProperty]
    private string _art = "";

    /// <summary>Zuletzt vom Mischer bezogen.</summary>
    public string NameImMischer { get; private set; } = "";
    public string KurzNameImMischer { get; private set; } = "";

    /// <summary>
    /// Verhindern, dass ein Name gesendet wird, der schon im Mischer steht
    /// oder gerade unterwegs ist.
    /// </summary>
    private readonly NamenSendung _langSendung = new();
    /// <summary>
    /// One guard per name so that sending a long name never blocks a short-name send.
    /// </summary>
    private readonly NamenSendung _kurzSendung = new();

    public IRelayCommand NameUebernehmenCommand { get; }
    public IRelayCommand KurzNameUebernehmenCommand { get; }

    public QuellenZeile(long nummer,
        Func<long, string, bool, Task>? namenSetzen = null)
    {
        Nummer = nummer;
        // The returned Task is not awaited by RelayCommand. A click only starts the send.
        NameUebernehmenCommand = new RelayCommand(() =>
            _langSendung.SendeAsync(
                Name, NameImMischer,
                text => namenSetzen?.Invoke(nummer, text, true) ?? Task.CompletedTask));
        KurzNameUebernehmenCommand = new RelayCommand(() =>
            _kurzSendung.SendeAsync(
                KurzName, KurzNameImMischer,
                text => namenSetzen?.Invoke(nummer, text, false) ?? Task.CompletedTask));
    }

    /// <summary>Die vom Mischer gemeldeten Namen übernehmen.</summary>
    public void VomMischer(string name, string kurzName)
    {
        // Overwrites only a name the operator has not edited. The comparison must use the old
        // device name, so it runs before the updates below. For example, if the device had "Cam
        // 1", the operator typed "Kamera" and the device now reports "Cam 2", the field keeps
        // "Kamera" and NameImMischer becomes "Cam 2".
        if (Name == NameImMischer) Name = name;
        if (KurzName == KurzNameImMischer) KurzName = kurzName;
        NameImMischer = name;
        KurzNameImMischer = kurzName;
    }

    public string Anzeige => Nummer.ToString();
}
