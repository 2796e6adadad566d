using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Kern.Simulator;

/// <summary>Was ein gebautes Videohub hat — für das Datenblatt.</summary>
public sealed record VideohubModell(string Name, int InputCount, int OutputCount)
{
    /// <summary>
    /// The display name is what a selection list shows for a model.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Die Videohubs, die man vom Datenblatt aus planen kann.</summary>
public static class VideohubModelle
{
    /// <summary>Die größte Zahl an Ein- oder Ausgängen, die ein Modell haben kann.</summary>
    public const int GroesstePortzahl = 288;

    /// <summary>Die Modelle, die es gibt.</summary>
    public static IReadOnlyList<VideohubModell> Alle { get; } =
    [
        new("Blackmagic Videohub 12G 120x120", 120, 120),
        new("Blackmagic Videohub 12G 80x80", 80, 80),
        new("Blackmagic Videohub 12G 40x40", 40, 40),
        new("Blackmagic Videohub 12G 20x20", 20, 20),
        new("Blackmagic Videohub 12G 10x10", 10, 10),
        new("Smart Videohub CleanSwitch 12x12", 12, 12),
    ];

    /// <summary>Die Voreinstellung: das Modell mit 20 Eingängen, sonst das letzte.</summary>
    public static VideohubModell Voreinstellung { get; } =
        Alle.FirstOrDefault(m => m.InputCount == 20) ?? Alle[^1];

    /// <summary>
    /// Ein freies Maß — für Hubs, die es bei Blackmagic so nicht zu kaufen gibt.
    /// Begrenzt auf 1 bis <see cref="GroesstePortzahl"/>.
    /// </summary>
    public static VideohubModell FreieEingabe(int inputs, int outputs) =>
        new($"Videohub {Begrenzen(inputs)}x{Begrenzen(outputs)}",
            Begrenzen(inputs), Begrenzen(outputs));

    /// <summary>
    /// Values are clamped, so 0 becomes 1 and 500 becomes 288; no size is ever rejected.
    /// </summary>
    internal static int Begrenzen(int zahl) => Math.Min(Math.Max(zahl, 1), GroesstePortzahl);

    /// <summary>
    /// Das Modell für ein angeschlossenes Gerät — passt es auf keins der
    /// Blackmagic-Maße, dann ein freies Maß mit seinen Zahlen.
    /// </summary>
    public static VideohubModell Passend(VideohubDevice geraet) =>
        Alle.FirstOrDefault(m => m.InputCount == geraet.InputCount &&
                                 m.OutputCount == geraet.OutputCount)
        ?? FreieEingabe(geraet.InputCount, geraet.OutputCount);

    /// <summary>
    /// Das Modell mit diesem Namen — sonst ein freies Maß aus dem letzten Wort des Namens,
    /// sonst die Voreinstellung.
    /// </summary>
    public static VideohubModell Nach(string name)
    {
        var genannt = Alle.FirstOrDefault(m => m.Name == name);
        if (genannt != null) return genannt;

        // Only the last word is parsed, so "Videohub 12x12" becomes a free size of 12 inputs and
        // 12 outputs, clamped like any free entry.
        var teile = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length > 0)
        {
            // A word with more or fewer than one "x", or with parts that are not whole numbers,
            // falls through to the default model.
            var maß = teile[^1].Split('x');
            if (maß.Length == 2 && int.TryParse(maß[0], out var e) && int.TryParse(maß[1], out var a))
                return FreieEingabe(e, a);
        }
        return Voreinstellung;
    }
}
