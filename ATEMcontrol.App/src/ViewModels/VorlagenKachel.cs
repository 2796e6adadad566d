using ATEMcontrol.Kern.SuperSource;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Eine Vorlagen-Kachel. Jeder Kasten der Vorlage wird in die Leinwand der Kachel umgerechnet,
/// <c>Breite</c>/<c>Hoehe</c> in einem festen Rahmen.
/// </summary>
public sealed class VorlagenKachel
{
    /// <summary>Die Kachelbreite.</summary>
    public const double Breite = 160;

    /// <summary>Die Kachelhöhe.</summary>
    public const double Hoehe = 90;

    /// <summary>Die Vorlage, die sie malt.</summary>
    public PresetLayout Layout { get; }

    /// <summary>Die vier Kästen der Kachel, in der Reihenfolge <c>0</c> bis <c>3</c>.</summary>
    public IReadOnlyList<KachelKasten> Kaesten { get; }

    /// <summary>Ob die Vorlage bewegt ist.</summary>
    public bool Bewegt => Layout.IsAnimated;

    /// <summary>Die Kachelbreite.</summary>
    public double FlaecheBreite => Breite;

    /// <summary>Die Kachelhöhe.</summary>
    public double FlaecheHoehe => Hoehe;

    public VorlagenKachel(PresetLayout layout)
    {
        Layout = layout;
        // There are always exactly four entries, one per box index 0 to 3, so the view can
        // position them by position in the list.
        List<KachelKasten> liste = new(4);
        for (var i = 0; i < 4; i++)
        {
            // A layout may leave out indexes or list them in any order; boxes are looked up by
            // Index, not by their position.
            var b = layout.Boxes.FirstOrDefault(box => box.Index == i);
            // A box that is missing or switched off gets a placeholder that is not drawn and has
            // zero size.
            if (b?.IsEnabled != true)
            {
                liste.Add(new KachelKasten { An = false });
                continue;
            }

            // Scaled to the 160×90 tile; for example Width 0.5 gives Breite 80.
            var r = b.UnitRect;
            liste.Add(new KachelKasten
            {
                An = true,
                Links = r.X * Breite,
                Oben = r.Y * Hoehe,

                // Ein Kasten ohne Fläche bekommt mindestens einen Pixel, an dem man sieht, dass er da ist.
                Breite = Math.Max(r.Width * Breite, 1),
                Hoehe = Math.Max(r.Height * Hoehe, 1),
                Nummer = $"{i + 1}",
            });
        }

        Kaesten = liste;
    }
}
