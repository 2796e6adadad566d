namespace ATEMcontrol.App.ViewModels
{
   /// <summary>
   /// Eine SuperSource-Box als Auswahlwert: Stelle + Anzeigename.
   /// </summary>
   public sealed record SuperSourceWahl(int Stelle, string Name)
   {
      /// <summary>
      /// The list shows this text, since ToString returns only the name and not the record's
      /// generated text.
      /// </summary>
      public override string ToString() => Name;
   }
}
