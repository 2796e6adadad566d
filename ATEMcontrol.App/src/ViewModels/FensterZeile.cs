using System.Collections.ObjectModel;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.SuperSource;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ATEMcontrol.App.ViewModels;

/// <summary>Eine Zeile der Fenster-Liste: ein Kasten des Supersource.</summary>
public partial class FensterZeile : ObservableObject
{
    /// <summary>Breite der Vorschau-Leinwand im Fenster-Raum.</summary>
    public const double VorschauBreite = 480;

    /// <summary>Höhe der Vorschau-Leinwand im Fenster-Raum.</summary>
    public const double VorschauHoehe = 270;

    /// <summary>
    /// Fenster-Nummer, 0 bis 3 — so schreibt der Mischer den Kasten.
    /// </summary>
    public int Index { get; }

    /// <summary>Die Fenster-Nummer, die der Bediener sieht, 1 bis 4.</summary>
    public string Anzeige => $"{Index + 1}";

    /// <summary>Ändert der Bediener ein Feld, schreibt das Fenster den Kasten zum Mischer.</summary>
    private readonly System.Action _geaendert;

    /// <summary><c>true</c> während ein Kasten geladen wird, ohne dass er zurückgeschrieben wird.</summary>
    private bool _laedt;

    /// <summary>Ist der Kasten überhaupt aufgeschlagen?</summary>
    [ObservableProperty]
    private bool _an;

    /// <summary>Welche Kamera auf dem Kasten steht; leer, wenn keine einzutragen war.</summary>
    [ObservableProperty]
    private QuellenZeile? _quelle;

    /// <summary>Wie groß der Kasten ist.</summary>
    [ObservableProperty]
    private double _groesse = 0.5;

    /// <summary>Die waagrechte Lage des Kastens.</summary>
    [ObservableProperty]
    private double _x;

    /// <summary>Die senkrechte Lage des Kastens.</summary>
    [ObservableProperty]
    private double _y;

    /// <summary>Nur bei <c>true</c> wird auch etwas beschnitten.</summary>
    [ObservableProperty]
    private bool _beschnitten;

    /// <summary>Was an der linken Kante beschnitten wird.</summary>
    [ObservableProperty]
    private double _schnittLinks;

    /// <summary>Was an der rechten Kante beschnitten wird.</summary>
    [ObservableProperty]
    private double _schnittRechts;

    /// <summary>Was an der oberen Kante beschnitten wird.</summary>
    [ObservableProperty]
    private double _schnittOben;

    /// <summary>Was an der unteren Kante beschnitten wird.</summary>
    [ObservableProperty]
    private double _schnittUnten;

    /// <summary>Ist der Kasten in der Fenster-Liste gewählt?</summary>
    [ObservableProperty]
    private bool _istGewaehlt;

    /// <summary>Die Quellen, die auf den Kasten gelegt werden können.</summary>
    private ObservableCollection<QuellenZeile> _moeglicheQuellen;

    /// <summary>Wo das Rechteck der Vorschau die linke Kante hat.</summary>
    [ObservableProperty]
    private double _links;

    /// <summary>Wo das Rechteck der Vorschau die obere Kante hat.</summary>
    [ObservableProperty]
    private double _oben;

    /// <summary>Wie breit das Rechteck der Vorschau ist.</summary>
    [ObservableProperty]
    private double _breite;

    /// <summary>Wie hoch das Rechteck der Vorschau ist.</summary>
    [ObservableProperty]
    private double _hoehe;

    /// <summary>Legt ein Fenster mit seiner Nummer und den möglichen Quellen an.</summary>
    public FensterZeile(int index, ObservableCollection<QuellenZeile> quellen, System.Action geaendert)
    {
        Index = index;
        _moeglicheQuellen = quellen;
        _geaendert = geaendert;
    }

    /// <summary>Die Quellen, die auf den Kasten gelegt werden können.</summary>
    public ObservableCollection<QuellenZeile> MoeglicheQuellen
    {
        get => _moeglicheQuellen;
        private set => SetProperty(ref _moeglicheQuellen, value);
    }

    /// <summary>Schaltet den Kasten um auf eine neue Quellen-Liste — die alte Auswahl gilt auch nicht mehr.</summary>
    public void StelleUm(ObservableCollection<QuellenZeile> quellen)
    {
        // Every setter below fires Melde; with _laedt set, none of them writes the reset box back
        // to the mixer.
        _laedt = true;
        try
        {
            // Quelle is cleared first because the old selection belongs to the previous list and
            // may have no match in the new one.
            Quelle = null;
            An = false;
            Groesse = 0.5;
            X = 0;
            Y = 0;
            Beschnitten = false;
            SchnittLinks = 0;
            SchnittRechts = 0;
            SchnittOben = 0;
            SchnittUnten = 0;
            // The list is swapped last, while _laedt is still set, so the bound selection can
            // never point into a list it is not part of.
            MoeglicheQuellen = quellen;
        }
        finally
        {
            // The flag is cleared in finally so that an exception while loading cannot leave the
            // row permanently silent.
            _laedt = false;
        }

        // Runs once more after loading, because Melde's own recalculations happened while the
        // fields were only partly loaded.
        RechneVorschau();
    }

    /// <summary>Übernimmt den Stand des Mischers, ohne ihn zurückzuschreiben.</summary>
    public void VomMischer(SuperSourceBoxState stand)
    {
        // The mixer's state is applied without echo; otherwise each field would send the
        // half-loaded box straight back to the mixer.
        _laedt = true;
        try
        {
            An = stand.Enabled;
            Groesse = stand.Size;
            X = stand.PositionX;
            Y = stand.PositionY;
            Beschnitten = stand.Cropped;
            SchnittLinks = stand.CropLeft;
            SchnittRechts = stand.CropRight;
            SchnittOben = stand.CropTop;
            SchnittUnten = stand.CropBottom;
            // Set after the geometry; if no input matches InputId the selection becomes null
            // rather than keeping a stale camera.
            Quelle = MoeglicheQuellen.FirstOrDefault(q => q.Nummer == stand.InputId);
        }
        finally
        {
            _laedt = false;
        }

        RechneVorschau();
    }

    /// <summary>
    /// Übernimmt einen Kasten — dort ist die Quelle ein Name (<c>Camera2</c>),
    /// auf dieser Seite ist es die Nummer des Eingangs (<c>2</c>). Der Kasten schreibt sich dabei nicht zurück.
    /// </summary>
    public void Uebernimm(SuperSourceBox aus)
    {
        // Loading a layout sets ten fields; with the flag set they produce no write-backs, and the
        // owner writes the box once.
        _laedt = true;
        try
        {
            An = aus.IsEnabled;
            Groesse = aus.Size;
            X = aus.X;
            Y = aus.Y;
            Beschnitten = aus.IsCropped;
            SchnittLinks = aus.CropLeft;
            SchnittRechts = aus.CropRight;
            SchnittOben = aus.CropTop;
            SchnittUnten = aus.CropBottom;

            // The core names a source "Camera" plus the input number, so "Camera2" matches the
            // input with Nummer 2.
            var name = aus.SourceName;
            // A null or empty name leaves the current selection unchanged instead of clearing it.
            if (name is { Length: > 0 })
            {
                // Passt kein Eingang zum Namen, bleibt die bisherige Auswahl.
                Quelle = MoeglicheQuellen.FirstOrDefault(q => $"Camera{q.Nummer}" == name) ?? Quelle;
            }
        }
        finally
        {
            _laedt = false;
        }

        RechneVorschau();
    }

    /// <summary>Was der Kasten an den Mischer schreibt.</summary>
    public SuperSourceBoxSpec AlsWunsch() => new()
    {
        Index = Index,
        Enabled = An,
        InputId = Quelle?.Nummer,
        Size = Groesse,
        PositionX = X,
        PositionY = Y,
        Cropped = Beschnitten,
        CropLeft = SchnittLinks,
        CropRight = SchnittRechts,
        CropTop = SchnittOben,
        CropBottom = SchnittUnten,
    };

    /// <summary>Der Kasten in der Form des Kerns, etwa für die Vorschau.</summary>
    public SuperSourceBox AlsKasten() => new()
    {
        Index = Index,
        IsEnabled = An,
        SourceName = Quelle is { } q ? $"Camera{q.Nummer}" : null,
        Size = Groesse,
        X = X,
        Y = Y,
        IsCropped = Beschnitten,
        CropLeft = SchnittLinks,
        CropRight = SchnittRechts,
        CropTop = SchnittOben,
        CropBottom = SchnittUnten,
    };

    /// <summary>Rechnet den Kasten in die Vorschau um.</summary>
    private void RechneVorschau()
    {
        // UnitRect is taken as fractions of the frame, so scaling by 480×270 gives canvas units;
        // for example X 0.25 gives Links 120.
        var r = AlsKasten().UnitRect;
        Links = r.X * VorschauBreite;
        Oben = r.Y * VorschauHoehe;
        Breite = r.Width * VorschauBreite;
        Hoehe = r.Height * VorschauHoehe;
    }

    /// <summary>Ein Feld hat sich verändert; das Fenster schreibt den Kasten zum Mischer.</summary>
    private void Melde()
    {
        // The preview is updated even while loading, so the rectangle follows every field change.
        RechneVorschau();
        if (_laedt)
        {
            return;
        }

        // Only operator edits reach this point; a single field change causes one write to the
        // mixer.
        _geaendert();
    }

    partial void OnAnChanged(bool value) => Melde();

    partial void OnQuelleChanged(QuellenZeile? value) => Melde();

    partial void OnGroesseChanged(double value) => Melde();

    partial void OnXChanged(double value) => Melde();

    partial void OnYChanged(double value) => Melde();

    partial void OnBeschnittenChanged(bool value) => Melde();

    partial void OnSchnittLinksChanged(double value) => Melde();

    partial void OnSchnittRechtsChanged(double value) => Melde();

    partial void OnSchnittObenChanged(double value) => Melde();

    partial void OnSchnittUntenChanged(double value) => Melde();
}
