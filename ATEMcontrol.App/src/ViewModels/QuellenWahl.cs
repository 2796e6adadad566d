using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.App.ViewModels
{
   /// <summary>
   /// Ein wählbarer Wert: etwa "Kein / Leer" (Nummer null) oder eine Eingangsquelle.
   /// </summary>
   public sealed record QuellenWahl(int? Nummer, string Name)
   {
      /// <summary>
      /// A null Nummer means "none/empty", so this name is the only thing that tells that entry
      /// apart in the list.
      /// </summary>
      public override string ToString() => Name;
   }
}
