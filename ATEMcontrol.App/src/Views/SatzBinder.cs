using ATEMcontrol.Kern.Sprache;

// VerbindungsLeiste.axaml schreibt {Satz …} ohne Vorsilbe.
[assembly: Avalonia.Metadata.XmlnsDefinition("https://github.com/avaloniaui", "ATEMcontrol.App.Views")]

namespace ATEMcontrol.App.Views;

/// <summary>
/// Quelle für den <c>{local:Satz}</c>-Markup-Aufruf: liefert den über
/// <see cref="Localization.L"/> übersetzten Satz und meldet bei jedem Sprachwechsel
/// die eigene Wert-Eigenschaft als geändert.
/// </summary>
public sealed class SatzQuelle : System.ComponentModel.INotifyPropertyChanged
{
    private readonly string _deutsch;

    public SatzQuelle(string deutsch)
    {
        _deutsch = deutsch;
        // The handler keeps every source referenced by the shared Localization for as long as that
        // object lives.
        Localization.Shared.LanguageChanged += (_, _) => PropertyChanged?.Invoke(this, new(nameof(Wert)));
    }

    /// <summary>
    /// The German text is the lookup key and is translated again on every read.
    /// </summary>
    public string Wert => Localization.L(_deutsch);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Einfaches XAML-Markup <c>Text="{local:Satz Deutscher Originalsatz}"</c>: zeigt den deutschen
/// Satz in der gültigen Sprache und aktualisiert sich bei jedem Sprachwechsel von selbst
/// (Einweg-Bindung an <see cref="SatzQuelle.Wert"/>).
/// </summary>
public sealed class SatzExtension : Avalonia.Markup.Xaml.MarkupExtension
{
    public SatzExtension() { }

    public SatzExtension(string deutsch) => Deutsch = deutsch;

    public string Deutsch { get; set; } = "";

    /// <summary>
    /// Each use creates its own source, so every bound property refreshes independently when the
    /// language changes.
    /// </summary>
    public override object ProvideValue(IServiceProvider dienste)
        => new Avalonia.Data.Binding(nameof(SatzQuelle.Wert)) { Source = new SatzQuelle(Deutsch), Mode = Avalonia.Data.BindingMode.OneWay };
}
