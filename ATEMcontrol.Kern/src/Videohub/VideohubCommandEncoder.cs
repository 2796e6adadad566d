using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.Videohub;

/// <summary>
/// Übersetzt Zustandsänderungen in Befehle des Videohub-Protokolls.
///
/// Das Protokoll kennt sehr wenige Befehle, und alle bestehen aus demselben Baustein: einer
/// Kopfzeile und darunter einer Zeile je Änderung, abgeschlossen durch eine Leerzeile.
/// </summary>
public static class VideohubCommandEncoder
{
    /// <summary>Benennt einen Eingang um. Die Nummerierung beginnt bei 0; am Gerät also bei „1".</summary>
    public static string SetInputLabel(int index, string name)
    {
        // The name is inserted unchanged, so it must already be free of line breaks; a newline
        // inside it would end the block early. SetInputLabelAsync passes only names that went
        // through VideohubLabelValidator.
        return "INPUT LABELS:\n" + $"{index} {name}\n\n";
    }

    /// <summary>Benennt einen Ausgang um.</summary>
    public static string SetOutputLabel(int index, string name)
    {
        return "OUTPUT LABELS:\n" + $"{index} {name}\n\n";
    }

    /// <summary>Leitet einen Eingang auf einen Ausgang.</summary>
    public static string SetRoute(int output, int input)
    {
        // Output comes first, then input: "3 7" routes input 7 onto output 3. Both numbers are
        // zero-based.
        return "VIDEO OUTPUT ROUTING:\n" + $"{output} {input}\n\n";
    }

    /// <summary>Sperrt einen Ausgang oder gibt ihn frei.</summary>
    public static string SetLock(int output, VideohubLockState state)
    {
        // The lock state is sent as the single letter from ToStatusLetter, one line per output.
        return "VIDEO OUTPUT LOCKS:\n" + $"{output} {state.ToStatusLetter()}\n\n";
    }
}
