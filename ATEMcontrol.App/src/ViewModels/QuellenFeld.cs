/*
 * Holds one source choice: the supplied options are copied into an observable list, the entry
 * matching the given number is preselected, and every later change of the selection calls the
 * supplied callback. The _laedt flag keeps the constructor's own preselection from calling it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ATEMcontrol.App.ViewModels
{
   /// <summary>
   /// Ein Quellenfeld des SuperSource-Editors: Quellenwahl mit Titel und einer von außen
   /// vorgegebenen Auswahl.
   /// </summary>
   public sealed partial class QuellenFeld : ObservableObject
   {
      private readonly System.Action _geaendert;
      /// <summary>
      /// Stays true until the constructor has finished the initial selection.
      /// </summary>
      private bool _laedt = true;

      [ObservableProperty]
      private QuellenWahl _gewaehlt;

      public string Titel { get; }

      public int? FensterNummer { get; }

      public ObservableCollection<QuellenWahl> Auswahl { get; }

      public QuellenFeld(string titel, int? fensterNummer, IEnumerable<QuellenWahl> auswahl, int? wert, System.Action geaendert)
      {
         Titel         = titel;
         FensterNummer = fensterNummer;

         var sammlung = new ObservableCollection<QuellenWahl>();
         foreach (var w in auswahl)
         {
            sammlung.Add(w);
         }
         Auswahl     = sammlung;
         _geaendert  = geaendert;

         // With no matching Nummer, the first option is chosen. A null wert matches an option
         // whose Nummer is null. An empty list leaves Gewaehlt null.
         Gewaehlt = Auswahl.FirstOrDefault(w => w.Nummer == wert) ?? Auswahl.FirstOrDefault()!;
         _laedt   = false;
      }

      partial void OnGewaehltChanged(QuellenWahl value)
      {
         if (_laedt)
         {
            return;
         }
         _geaendert();
      }
   }
}
