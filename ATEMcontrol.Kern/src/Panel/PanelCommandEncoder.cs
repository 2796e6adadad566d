namespace ATEMcontrol.Kern.Panel;

/// <summary>
/// Übersetzt Änderungen am Panel in Befehlsblöcke: eine Kopfzeile, eine Zeile je Änderung,
/// eine Leerzeile. <see cref="PanelStateBuilder"/> liest dieselben Blöcke zurück.
/// </summary>
public static class PanelCommandEncoder
{
    /// <summary>Setzt die Art einer Taste. Die Nummerierung beginnt bei 0.</summary>
    public static string SetButtonKind(int index, PanelButtonKind kind)
        => "BUTTON KIND:\n" + $"{index} {kind.RawValue()}\n\n";

    /// <summary>Legt eine Taste auf einer Ebene auf einen Anschluss (von 0 an gezählt).</summary>
    public static string SetButtonPort(int index, PanelLevel level, int port)
        => $"BUTTON SDI_{level}:\n" + $"{index} {port}\n\n";

    /// <summary>Setzt eine Einstellung des Blocks <c>SETTINGS</c>.</summary>
    public static string SetSetting(string name, int value)
        => "SETTINGS:\n" + $"{name}: {value}\n\n";
}
