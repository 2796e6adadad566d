using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.SuperSource;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Ein Kapitel der Vorlagen mit seinen Kacheln.
/// </summary>
public sealed class KapitelZeile
{
    /// <summary>Der Schlüssel des Kapitels.</summary>
    public string Id { get; }

    /// <summary>Die übersetzte Überschrift.</summary>
    public string Titel { get; }

    /// <summary>Die Kacheln der Vorlagen des Kapitels.</summary>
    public IReadOnlyList<VorlagenKachel> Kacheln { get; }

    /// <summary>
    /// The count is supplied as text for display next to the chapter title.
    /// </summary>
    public string Anzahl => Kacheln.Count.ToString();

    public KapitelZeile(PresetChapter kapitel)
    {
        Id = kapitel.Id;
        // The title is translated once, when the chapter is built, and is not updated afterwards.
        Titel = Localization.L(kapitel.Title);
        // The tiles keep the chapter's preset order, one tile per preset.
        Kacheln = [.. kapitel.Presets.Select(p => new VorlagenKachel(p))];
    }
}
