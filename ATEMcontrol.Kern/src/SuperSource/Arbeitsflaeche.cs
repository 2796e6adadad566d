namespace ATEMcontrol.Kern.SuperSource;

/// <summary>Mathematik der Arbeitsfläche — welches Fenster liegt unter dem Zeiger und wohin wird es gezogen. Reine funktionen</summary>
public static class Arbeitsflaeche
{
    /// <summary>
    /// Grid step in units: Fein 0.1, Grob 1.0, every other value 0.5.
    /// </summary>
    public static double Schritt(Raster raster) => raster switch
    {
        Raster.Fein => 0.1,
        Raster.Grob => 1.0,
        _ => 0.5,
    };

    public static double Runde(double wert, Raster raster)
    {
        double schritt = Schritt(raster);
        // Snaps to the nearest multiple of the step, with midpoints away from zero, e.g. 1.25 at
        // step 0.5 -> 1.5, and -1.25 -> -1.5.
        return Math.Round(wert / schritt, MidpointRounding.AwayFromZero) * schritt;
    }

    /// <summary>Die gerundete neue Position (X und Y) des gezogenen Fensters.</summary>
    public static (double X, double Y) NachZiehen(
        double startX,
        double startY,
        double dxPunkte,
        double dyPunkte,
        double breite,
        double hoehe,
        Raster raster)
    {
        // Ohne gültige Größe der Fläche bleibt die Position unverändert.
        if(breite <= 0 || hoehe <= 0)
        {
            return (startX, startY);
        }

        // Punkte in Einheiten umrechnen: die Fläche ist 32 Einheiten breit und 18 hoch.
        double dx = dxPunkte / breite * SuperSourceBox.FrameWidth;
        // Example: dragging 100 points down on a 360-point-high canvas gives -5 units.
        double dy = -dyPunkte / hoehe * SuperSourceBox.FrameHeight; // Bildschirm-Y zeigt nach unten, Einheiten-Y nach oben
        // Snaps the absolute target, not the delta, so a start position off the grid is pulled
        // onto it.
        return (Runde(startX + dx, raster), Runde(startY + dy, raster));
    }

    /// <summary>Der Index des aktiven Fensters, das den Punkt in Punkten trifft; hoeherer Index liegt vorn.</summary>
    public static int? FensterAn(IEnumerable<SuperSourceBox> fenster, double px, double py, double breite, double hoehe)
    {
        if(breite <= 0 || hoehe <= 0)
        {
            return null;
        }

        // Disabled windows are ignored; checking from the highest index down returns the front
        // window where windows overlap.
        foreach(SuperSourceBox box in fenster.Where(static f => f.IsEnabled).OrderByDescending(static f => f.Index))
        {
            SuperSourceRect r = box.UnitRect;
            double x = r.X * breite;
            double y = r.Y * hoehe;
            // Edges are inclusive, so a point on a shared border hits the front window.
            if(px >= x && px <= x + (r.Width * breite) && py >= y && py <= y + (r.Height * hoehe))
            {
                return box.Index;
            }
        }

        return null;
    }
}
