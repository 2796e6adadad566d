/*
 * Builds in code the item templates for the main window: a horizontal row with a device's display
 * name and address, and a two-column row with a message's symbol and text. Each text binds by
 * property name to the item's data context and takes its brush from window resources.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ATEMcontrol.App.Views
{
   /// <summary>
   /// Avalonia-Fenster
   /// </summary>
   public partial class HauptFenster : Window
   {
      /// <summary>
      /// Vorlage für einen Eintrag mit Anzeigename und Adresse
      /// </summary>
      private Control BaueGeraeteEintrag ()
      {
         var panel = new StackPanel
         {
            Orientation = Orientation.Horizontal,
            Spacing = 8
         };

         var anzeigename = new TextBlock ();
         panel.Children.Add (anzeigename);
         // The item type must expose a property named "Anzeigename".
         anzeigename.Bind (TextBlock.TextProperty, new Binding ("Anzeigename"));

         var adresse = new TextBlock ();
         panel.Children.Add (adresse);
         adresse.Bind (TextBlock.TextProperty, new Binding ("Adresse"));
         // If the resource is not an IBrush, the `as` cast leaves Foreground null.
         adresse.Foreground = this.FindResource ("TextLeise") as IBrush;

         return panel;
      }

      /// <summary>
      /// Vorlage für eine Meldung mit Zeichen und Text
      /// </summary>
      private Control BaueMeldungsZeile ()
      {
         var grid = new Grid ();
         // The fixed 16-pixel column keeps symbols aligned, and the star column takes the
         // remaining width.
         grid.ColumnDefinitions = new ColumnDefinitions
         {
            new ColumnDefinition (new GridLength (16, GridUnitType.Pixel)),
            new ColumnDefinition (new GridLength (1, GridUnitType.Star))
         };

         var zeichen = new TextBlock ();
         grid.Children.Add (zeichen);
         Grid.SetColumn (zeichen, 0);
         zeichen.Bind (TextBlock.TextProperty, new Binding ("Zeichen"));
         zeichen.FontSize = 11;
         zeichen.Foreground = this.FindResource ("TextLeise") as IBrush;

         var text = new TextBlock ();
         grid.Children.Add (text);
         Grid.SetColumn (text, 1);
         text.Bind (TextBlock.TextProperty, new Binding ("Text"));
         text.FontSize = 11;
         // Wrapping needs the width bound that the star column gives.
         text.TextWrapping = TextWrapping.Wrap;
         text.Foreground = this.FindResource ("TextHell") as IBrush;

         return grid;
      }
   }
}
