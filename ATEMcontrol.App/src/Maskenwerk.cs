/*
 * Renders a mask image: the whole canvas is filled opaque with the chosen area colour, the
 * selected shape is then punched out to full transparency and optionally outlined in its own
 * colour, and the pixels are returned as a packed ARGB byte array. Zeichne runs these steps in
 * order. PfadFuer builds a shape path centred on the image, sized from the image height and a
 * percentage, and passes the default case to Herz. NachArgb reorders Skia's BGRA pixels into the
 * output layout.
 */
using ATEMcontrol.Kern.SuperSource;
using SkiaSharp;

namespace ATEMcontrol.App;

/// <summary>
/// Zeichnet eine SuperSource-Maske als Bild:
/// die gewählte Form in der SuperSource-Hintergrundfarbe auf durchsichtigem Grund, auf Wunsch mit
/// Rahmen in eigener Farbe (Standardform: das Herz).
/// </summary>
public static class Maskenwerk
{
    /// <summary>Zeichnet die Maske; <c>null</c> bei unzulässiger Bildgröße oder wenn kein Bild entsteht.</summary>
    public static StillBild? Zeichne(Maskenentwurf entwurf, int breite, int hoehe)
    {
        // A zero or negative size returns null before any surface is allocated.
        if (breite <= 0 || hoehe <= 0)
        {
            return null;
        }
        using SKSurface oberflaeche = SKSurface.Create(new SKImageInfo(breite, hoehe, SKColorType.Bgra8888, SKAlphaType.Premul));
        // SKSurface.Create returns null when Skia cannot create the surface.
        if (oberflaeche is null)
        {
            return null;
        }
        SKCanvas malfeld = oberflaeche.Canvas;
        malfeld.Clear(SKColors.Transparent);
        // Hintergrundfarbe: die gewählte Farbe.
        using SKPaint hintergrund = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = new SKColor(entwurf.Flaeche.R, entwurf.Flaeche.G, entwurf.Flaeche.B),
        };
        // An SKColor built from three components has alpha 255, so every pixel starts fully opaque
        // in the area colour.
        malfeld.DrawRect(new SKRect(0, 0, breite, hoehe), hintergrund);
        using SKPath pfad = PfadFuer(entwurf.Form, breite, hoehe, entwurf.Groesse);
        // Die Form schaltet durch: auf durchsichtig gezeichnet (Clear).
        using SKPaint form = new() { IsAntialias = true, Style = SKPaintStyle.Fill, BlendMode = SKBlendMode.Clear };
        // The Clear blend mode sets covered pixels to fully transparent, so the shape becomes a
        // hole in the colour; antialiased edge pixels get partial alpha.
        malfeld.DrawPath(pfad, form);
        // Stroke width is a percentage of the image height, at least 1 px. For example, a height
        // of 1080 and a Rahmenstaerke of 0.5 give 5.4 px. The stroke is centred on the path, so
        // half of it lies inside the hole.
        if (entwurf.MitRahmen)
        {
            // Rahmen in eigener Farbe entlang der Formkante.
            using SKPaint rahmen = new()
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(entwurf.Rahmenfarbe.R, entwurf.Rahmenfarbe.G, entwurf.Rahmenfarbe.B),
                StrokeWidth = (float)Math.Max(1, hoehe * entwurf.Rahmenstaerke / 100.0),
            };
            malfeld.DrawPath(pfad, rahmen);
        }
        // Flushes pending draw commands so the snapshot holds the finished drawing.
        malfeld.Flush();
        using SKImage bild = oberflaeche.Snapshot();
        using SKPixmap? punkte = bild.PeekPixels() ?? bild.ToRasterImage().PeekPixels();
        // PeekPixels fails for non-raster images, so a raster copy is tried first; if that also
        // fails, the result is null.
        if (punkte is null)
        {
            return null;
        }
        return new StillBild { Breite = breite, Hoehe = hoehe, Argb = NachArgb(punkte, breite, hoehe) };
    }

    /// <summary>SkiaSharp (BGRA, vormultipliziertes Alpha) in ARGB.</summary>
    private static byte[] NachArgb(SKPixmap punkte, int breite, int hoehe)
    {
        // The output is packed tightly at 4 bytes per pixel, while source rows may be padded, so
        // source offsets use RowBytes and target offsets use breite.
        byte[] argb = new byte[breite * hoehe * 4];
        int zeilengroesse = punkte.RowBytes;
        ReadOnlySpan<byte> pixel = punkte.GetPixelSpan();
        for (int y = 0; y < hoehe; y++)
            for (int x = 0; x < breite; x++)
            {
                int vorne = y * zeilengroesse + x * 4;
                int hinten = (y * breite + x) * 4;
                // Bytes are reversed from B,G,R,A to A,R,G,B. Values are copied as they are, so
                // antialiased edge pixels keep premultiplied colour; opaque and fully transparent
                // pixels are unaffected.
                argb[hinten] = pixel[vorne + 3];
                argb[hinten + 1] = pixel[vorne + 2];
                argb[hinten + 2] = pixel[vorne + 1];
                argb[hinten + 3] = pixel[vorne];
            }
        return argb;
    }

    private static SKPath PfadFuer(Maskenform form, int breite, int hoehe, double groesse)
    {
        // The shape's height is a percentage of the image height; its width also derives from
        // this, not from breite. For example, hoehe 1080 and groesse 50 give 540 px.
        double hoehePixel = hoehe * groesse / 100.0;
        double mitteX = breite / 2.0;
        double mitteY = hoehe / 2.0;
        SKPath pfad = new();
        switch (form)
        {
            case Maskenform.Kreis:
            {
                pfad.AddCircle((float)mitteX, (float)mitteY, (float)(hoehePixel / 2), SKPathDirection.Clockwise);
                break;
            }
            case Maskenform.Doppelkreis:
            {
                // zwei Kreise nebeneinander, Abstand nahe an der Berührung
                float radius = (float)(hoehePixel / 2.4);
                // Centres lie 1.05 radii from the middle, leaving a gap of 0.1 radius. For
                // example, with hoehePixel 540 the radius is 225 and the gap is 22.5 px.
                float abstand = radius * 1.05f;
                pfad.AddCircle((float)mitteX - abstand, (float)mitteY, radius, SKPathDirection.Clockwise);
                pfad.AddCircle((float)mitteX + abstand, (float)mitteY, radius, SKPathDirection.Clockwise);
                break;
            }
            case Maskenform.Abgerundet:
            {
                // Gives the rectangle a 16:9 aspect. For example, a height of 540 gives a width of
                // 960 and a corner radius of 64.8.
                float breitePixel = (float)(hoehePixel * 16.0 / 9.0);
                float eckenradius = (float)(hoehePixel * 0.12);
                SKRect rechteck = new((float)(mitteX - breitePixel / 2), (float)(mitteY - hoehePixel / 2), (float)(mitteX + breitePixel / 2), (float)(mitteY + hoehePixel / 2));
                pfad.AddRoundRect(rechteck, eckenradius, eckenradius, SKPathDirection.Clockwise);
                break;
            }
            case Maskenform.Raute:
            {
                // etwas schmaler als hoch
                double quadrat = hoehePixel * 0.95;
                // Vertices run top, right, bottom, left; the width is 0.95 of the height.
                pfad.MoveTo((float)mitteX, (float)(mitteY - hoehePixel / 2));
                pfad.LineTo((float)(mitteX + quadrat / 2), (float)mitteY);
                pfad.LineTo((float)mitteX, (float)(mitteY + hoehePixel / 2));
                pfad.LineTo((float)(mitteX - quadrat / 2), (float)mitteY);
                pfad.Close();
                break;
            }
            case Maskenform.Sechseck:
            {
                double radius = hoehePixel / 2;
                for (int ecke = 0; ecke < 6; ecke++)
                {
                    // Steps of 60° starting at 90°. Because y is subtracted (screen y grows
                    // downward), the first vertex is at the top.
                    double winkel = Math.PI / 2 + ecke * Math.PI / 3; // Spitze oben
                    float x = (float)(mitteX + radius * Math.Cos(winkel));
                    float y = (float)(mitteY - radius * Math.Sin(winkel));
                    if (ecke == 0) pfad.MoveTo(x, y);
                    else pfad.LineTo(x, y);
                }
                pfad.Close();
                break;
            }
            default:
            {
                // Every Maskenform value not listed above is drawn as a heart.
                Herz(pfad, mitteX, mitteY, hoehePixel);
                break;
            }
        }
        // The caller owns the returned path and disposes it.
        return pfad;
    }

    /// <summary>
    /// Herz: zwei Bogen oben (mit der Kerbe am oberen Übergang), Spitze unten zentriert.
    /// </summary>
    private static void Herz(SKPath pfad, double mitteX, double mitteY, double h)
    {
        // Four cubic curves run from the bottom tip up the left lobe into the notch at mitteY −
        // 0.16h, then mirror down the right side. For example, h 540 gives b 572.4, lobe tops at
        // mitteY − 194.4 and the tip at mitteY + 270.
        double b = h * 1.06; // Breite leicht über der Höhe
        double oben = mitteY - h * 0.36;
        double spitze = mitteY + h * 0.50;
        double links = mitteX - b / 2;
        double rechts = mitteX + b / 2;
        pfad.MoveTo((float)mitteX, (float)spitze);
        pfad.CubicTo((float)(links + b * 0.02), (float)(mitteY + h * 0.05), (float)links, (float)(mitteY - h * 0.30), (float)(mitteX - b * 0.24), (float)oben);
        pfad.CubicTo((float)(mitteX - b * 0.10), (float)(oben - h * 0.10), (float)mitteX, (float)(mitteY - h * 0.30), (float)mitteX, (float)(mitteY - h * 0.16));
        pfad.CubicTo((float)mitteX, (float)(mitteY - h * 0.30), (float)(mitteX + b * 0.10), (float)(oben - h * 0.10), (float)(mitteX + b * 0.24), (float)oben);
        pfad.CubicTo((float)rechts, (float)(mitteY - h * 0.30), (float)(rechts - b * 0.02), (float)(mitteY + h * 0.05), (float)mitteX, (float)spitze);
        pfad.Close();
    }
}
