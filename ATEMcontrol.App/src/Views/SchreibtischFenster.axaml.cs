/*
 * Places a window at the coordinates held by a SchreibtischModell and keeps it there as the model
 * changes. A requested point that lies on no screen is replaced by a point inside the main screen.
 * The position is set in the constructor, again when the window opens, and after each change to X
 * or Y. On Windows, opening also passes the native handle to Win32Fensterebene.StileSetzen.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.Fenster;

namespace ATEMcontrol.App.Views;

public partial class SchreibtischFenster : Window, ISchreibtischFenster
{
    private readonly SchreibtischModell _modell;

    public SchreibtischFenster(SchreibtischModell modell)
    {
        _modell = modell;
        DataContext = modell;
        InitializeComponent();
        Position = SichtbarePosition();
        Opened += (_, _) => AufDenSchreibtisch();
        modell.PropertyChanged += ModellGeaendert;
        // Unsubscribing on close stops the model's event from holding on to the closed window.
        Closed += (_, _) => modell.PropertyChanged -= ModellGeaendert;
    }

    void ISchreibtischFenster.Zeige() => Show();

    void ISchreibtischFenster.Schliesse() => Close();

    private void ModellGeaendert(object? absender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SchreibtischModell.X) || e.PropertyName == nameof(SchreibtischModell.Y))
        {
            Position = SichtbarePosition();
        }
    }

    /// <summary>
    /// For example, if the point is on no screen and the fallback's working area starts at
    /// (1920,0), the result is (1960,40); with no screens at all, the requested point is kept.
    /// </summary>
    private PixelPoint SichtbarePosition()
    {
        var gewuenscht = new PixelPoint(_modell.X, _modell.Y);
        var bildschirme = Screens.All;
        foreach (var kandidat in bildschirme)
        {
            if (kandidat.Bounds.Contains(gewuenscht))
            {
                return gewuenscht;
            }
        }

        var bildschirm = Screens.Primary ?? bildschirme.FirstOrDefault();
        return bildschirm is null
            ? gewuenscht
            : new PixelPoint(bildschirm.WorkingArea.X + 40, bildschirm.WorkingArea.Y + 40);
    }

    private void AufDenSchreibtisch()
    {
        Position = SichtbarePosition();

        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // With no usable native handle, opening goes ahead without the extra style step.
        var handle = TryGetPlatformHandle();
        if (handle is null || handle.Handle == IntPtr.Zero)
        {
            return;
        }

        // Any exception from the style call is dropped, so opening is not interrupted.
        try
        {
            Win32Fensterebene.StileSetzen(handle.Handle);
        }
        catch (Exception)
        {
        }
    }
}
