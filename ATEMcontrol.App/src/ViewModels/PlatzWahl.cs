using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.App.ViewModels
{
   /// <summary>
   /// Ein MediaPool-Platz als Auswahlwert: Nummer + Beschriftung.
   /// </summary>
   public sealed record PlatzWahl(int Nummer, string Beschriftung)
   {
      /// <summary>Ein lebender Platz: "Platz 1 — Titel" beziehungsweise "— frei".</summary>
      public static PlatzWahl Aus(MediaPoolSlot platz) => new(
         platz.Index,
         platz.IsValid
            ? Localization.L("Platz %1$@ — %2$@", $"{platz.Index + 1}", string.IsNullOrEmpty(platz.Name) ? Localization.L("belegt") : platz.Name)
            : Localization.L("Platz %@ — frei", $"{platz.Index + 1}"));

      /// <summary>
      /// A list control shows this label, e.g. "Platz 3 — Titel" for the slot with Index 2, with
      /// the displayed number being Index plus one.
      /// </summary>
      public override string ToString() => Beschriftung;
   }
}
