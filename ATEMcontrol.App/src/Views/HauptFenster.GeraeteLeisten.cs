/*
 * Builds the main window's device bars in code as data templates for three list models. For the
 * ATEM and Videohub lists, GeraeteLeiste returns a bordered wrapping row of buttons bound to the
 * list model's Geraete. GeraeteKnopf builds each button, whose bindings resolve against that
 * device item. The SmartControl bar is instead built from a window resource.
 */
namespace ATEMcontrol.App.Views
{
  using global::Avalonia;
  using global::Avalonia.Controls;
  using global::Avalonia.Controls.Shapes;
  using global::Avalonia.Controls.Templates;
  using global::Avalonia.Data;
  using global::Avalonia.Layout;
  using global::Avalonia.Media;
  using global::ATEMcontrol.App.ViewModels;

  public partial class HauptFenster : Window
  {
    /// <summary>
    /// The modell argument goes unused; the bar's bindings resolve through the DataContext that the
    /// template host assigns.
    /// </summary>
    private IDataTemplate AtemLeisteVorlage() =>
      new FuncDataTemplate<AtemListeModell>((modell, namen) => GeraeteLeiste<AtemSeiteModell>());

    private IDataTemplate VideohubLeisteVorlage() =>
      new FuncDataTemplate<VideohubListeModell>((modell, namen) => GeraeteLeiste<VideohubSeiteModell>());

    private IDataTemplate SmartControlLeisteVorlage() =>
      new FuncDataTemplate<SmartControlListeModell>((modell, namen) => BaueSmartControlLeiste());

    // The bar is the window resource "SmartControlTafel" in HauptFenster.axaml.
    private Control BaueSmartControlLeiste() =>
      ((IDataTemplate)Resources["SmartControlTafel"]!).Build(null)!;

    /// <summary>
    /// TSeite only sets which item type the item template matches; items of other types do not get
    /// a GeraeteKnopf.
    /// </summary>
    private Control GeraeteLeiste<TSeite>()
    {
      var liste = new ItemsControl
      {
        ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
        ItemTemplate = new FuncDataTemplate<TSeite>((seite, namen) => GeraeteKnopf()),
      };
      liste.Bind(ItemsControl.ItemsSourceProperty, new Binding("Geraete"));

      var tafel = new Border
      {
        Padding = new Thickness(6, 6, 6, 6),
        Margin = new Thickness(0, 10, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = liste,
      };
      tafel.Classes.Add("tafel");
      // When ZeigtLeiste is false the whole bar, border included, is hidden rather than left as an
      // empty frame.
      tafel.Bind(Visual.IsVisibleProperty, new Binding("ZeigtLeiste"));
      return tafel;
    }

    private Control GeraeteKnopf()
    {
      // The Akzent brush is read once when the button is built; if the lookup finds no brush, Fill
      // stays null.
      var punkt = new Ellipse
      {
        Width = 7,
        Height = 7,
        VerticalAlignment = VerticalAlignment.Center,
        Fill = this.FindResource("Akzent") as IBrush,
      };
      punkt.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));

      var name = new TextBlock
      {
        VerticalAlignment = VerticalAlignment.Center,
      };
      name.Bind(TextBlock.TextProperty, new Binding("Anzeigename"));

      var knopf = new Button();
      knopf.Classes.Add("geraet");
      // The aktiv class is added while IstAusgewaehlt is true and removed when it turns false, so
      // styles can mark the selected device.
      knopf.BindClass("aktiv", new Binding("IstAusgewaehlt"), null);
      knopf.Bind(Button.CommandProperty, new Binding("WaehlenCommand"));
      knopf.Margin = new Thickness(0, 0, 2, 0);
      knopf.Content = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children = { punkt, name },
      };
      return knopf;
    }
  }
}
