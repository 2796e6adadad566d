using System.Runtime.InteropServices;
using ATEMcontrol.Kern.SuperSource;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ATEMcontrol.App;

/// <summary>
/// Zeichnet eine Maske und holt das Bild in eine Avalonia-Bitmap.
/// </summary>
public static class Maskenvorschau
{
    /// <summary>
    /// The height is 9/16 of the width with integer division, for example 320 gives 180.
    /// </summary>
    public static StillBild Zeichne(Maskenentwurf entwurf, int kante = 320) =>
        Maskenwerk.Zeichne(entwurf, kante, kante * 9 / 16);

    /// <summary>
    /// Packt ARGB als BGRA in eine <see cref="WriteableBitmap"/> um.
    /// </summary>
    public static Bitmap? AlsBitmap(StillBild bild)
    {
        // Broken or missing images yield no bitmap, not an exception.
        if (bild is null || !bild.IstHeil)
            return null;
        // Im Testlauf gibt es keine laufende Anwendung; das ist kein Fehlschlag.
        if (Avalonia.Application.Current is null)
            return null;
        // Premultiplied alpha is declared, yet the channels are copied unchanged, so the source is
        // expected to be premultiplied already.
        var ziel = new WriteableBitmap(
            new PixelSize(bild.Breite, bild.Hoehe),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Premul);
        using (var puffer = ziel.Lock())
        {
            // One row is reordered into a buffer, then copied as a whole.
            var zeile = new byte[bild.Breite * 4];
            for (var y = 0; y < bild.Hoehe; y++)
            {
                var start = y * bild.Breite * 4;
                for (var x = 0; x < bild.Breite; x++)
                {
                    var quelle = start + x * 4;
                    var zielstelle = x * 4;
                    zeile[zielstelle] = bild.Argb[quelle + 3];        // B
                    zeile[zielstelle + 1] = bild.Argb[quelle + 2];    // G
                    zeile[zielstelle + 2] = bild.Argb[quelle + 1];    // R
                    zeile[zielstelle + 3] = bild.Argb[quelle];        // A
                }
                // Each row is placed at its RowBytes offset, since the bitmap stride can exceed
                // width × 4.
                Marshal.Copy(zeile, 0, puffer.Address + y * puffer.RowBytes, zeile.Length);
            }
        }
        return ziel;
    }
}
