/*
 * Builds the window's data and panel templates in code and stores them under string keys in the
 * window's Resources. XAML loaded afterwards can then resolve them as static resources. Builders
 * that need XAML services all share one XamlDienste instance, which presents the window as the
 * root object and as the first entry of the parent stack. Vorlage wraps a builder as a data
 * template that ignores its data item, and Leiste wraps a builder as a panel template.
 * VorlagenEintragen has to run before the XAML load, because a key that is missing at that point
 * cannot be resolved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace ATEMcontrol.App.Views;

/// <summary>
/// Trägt die im Code gebauten Vorlagen unter ihrem Namen in die Ressourcen des Fensters ein,
/// bevor die XAML geladen wird, so dass sie dort als <c>{StaticResource …}</c> stehen.
/// </summary>
public partial class HauptFenster
{
    /// <summary>
    /// Was die Bauer von der XAML erwarten: das Fenster als Wurzel und als Ort, an dem
    /// <c>StaticResourceExtension</c> nach Ressourcen sucht.
    /// </summary>
    private sealed class XamlDienste(HauptFenster fenster) : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
    {
        /// <summary>
        /// Any requested service type that this object implements, such as IRootObjectProvider, is
        /// answered with the object itself; every other type gets null.
        /// </summary>
        public object? GetService(Type art) => art.IsInstanceOfType(this) ? this : null;

        /// <summary>
        /// Both root properties return the window, so a builder resolving against either root sees
        /// the same object.
        /// </summary>
        public object RootObject => fenster;

        public object IntermediateRootObject => fenster;

        /// <summary>
        /// The window comes first, so lookups search its resources before the application's; OfType
        /// drops Application.Current when it is null.
        /// </summary>
        public IEnumerable<object> Parents => new object?[] { fenster, Application.Current }.OfType<object>();
    }

    private void VorlagenEintragen()
    {
        // Every builder registered below gets this single service object, not a fresh one per
        // template.
        var dienste = new XamlDienste(this);
        // Both callback arguments are discarded, so every instantiation builds a new control
        // regardless of the data item; the cast makes a builder that returns a non-Control object
        // throw there.
        IDataTemplate Vorlage(Func<IServiceProvider, object> bauen) => new FuncDataTemplate<object>((_, _) => (Control)bauen(dienste));
        // A builder result of null stays null through the cast, while any object that is not a
        // Panel throws InvalidCastException.
        ITemplate<Panel?> Leiste(Func<IServiceProvider, object> bauen) => new FuncTemplate<Panel?>(() => (Panel)bauen(dienste));

        // Verbindungen
        Resources["AtemEintrag"] = Vorlage(VorlagenBauer.BaueAtemEintrag);
        // The axaml resource is loaded anew on each instantiation, so every list entry gets its
        // own control tree.
        Resources["VideohubEintrag"] = Vorlage(_ => AvaloniaXamlLoader.Load(new Uri("avares://ATEMcontrol.App/src/Views/VerbindungsLeiste.axaml")));
        Resources["SmartControlEintrag"] = Vorlage(_ => GeraetZeileBauen());
        Resources["GeraeteEintrag"] = Vorlage(_ => BaueGeraeteEintrag());
        Resources["MeldungsZeile"] = Vorlage(_ => BaueMeldungsZeile());
        Resources["AtemLeiste"] = AtemLeisteVorlage();
        Resources["VideohubLeiste"] = VideohubLeisteVorlage();
        Resources["SmartControlLeiste"] = SmartControlLeisteVorlage();

        // Mischer: Eingänge und Ausgänge, Macros, Tally, Multiview
        Resources["ZeileMitStatus"] = Vorlage(_ => ZeileMitStatusBauen());
        Resources["AuxZeile"] = Vorlage(VorlagenBauer.BaueAuxZeile);
        Resources["ProgrammZeile"] = ProgrammZeilenVorlage;
        Resources["ReiterLeiste"] = ReiterLeistenVorlage;
        Resources["Reiter"] = ReiterVorlage;
        Resources["KachelRaster"] = KachelVorlage;
        Resources["MischerZeile"] = MischerZeileVorlage();
        Resources["UmbruchPanel"] = UmbruchPanel();
        Resources["NamenEintrag"] = NamenVorlage();
        Resources["TitelAnzahl"] = TitelAnzahlVorlage();

        // SuperSource
        Resources["FensterBearbeiten"] = Vorlage(VorlagenBauer.BaueFensterZeile);
        Resources["VorlagenKachel"] = Vorlage(VorlagenBauer.BaueVorlagenKachel);
        Resources["GrafikQuelle"] = Vorlage(_ => ErzeugeQuellenAuswahl());
        // This builder is passed straight to FuncTemplate rather than through Leiste, so it
        // receives no XAML services.
        Resources["WaagerechteQuellen"] = new FuncTemplate<Panel?>(ErzeugeWaagerechtesPanel);

        // Streaming und Aufnahme, Übersicht, Schreibtisch
        Resources["PlattenLeiste"] = Leiste(VorlagenBauer.BauePlattenLeiste);
        Resources["PlattenChip"] = Vorlage(VorlagenBauer.BauePlattenChip);
        Resources["InhaltsZeile"] = Vorlage(VorlagenBauer.BaueInhaltsZeile);
        Resources["SchreibtischZeile"] = Vorlage(VorlagenBauer.BaueSchreibtischZeile);
        Resources["VerkabelungsZeile"] = Vorlage(VorlagenBauer.BaueVerkabelungsZeile);

        // Videohub
        Resources["EingangsName"] = Vorlage(VorlagenBauer.BaueEingangsName);
        Resources["AusgangsName"] = Vorlage(VorlagenBauer.BaueAusgangsName);

        // HyperDeck
        Resources["GeraeteUmbruch"] = Leiste(VorlagenBauer.BaueGeraeteUmbruch);
        Resources["DeckReiter"] = Vorlage(VorlagenBauer.BaueDeckReiter);
        Resources["ClipZeile"] = Vorlage(VorlagenBauer.BaueClipZeile);
        Resources["DeckBlock"] = Vorlage(GeraeteBlockBauen);
        Resources["AufnahmeZeile"] = Vorlage(BaueAufnahmeZeile);
        Resources["EinschubKarte"] = Vorlage(BaueEinschubKarte);

        // Tastenbelegung
        Resources["TastenZeile"] = Vorlage(_ => BaueZeile());
    }
}
