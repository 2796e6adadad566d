namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Hilfen zu den Videomodi des Anschlusses (BMDSwitcherVideoMode).
/// </summary>
public static class Videomodus
{
    /// <summary>
    /// Liefert Breite und Höhe des Bildes für einen Videomodus; unbekannte Modi gelten als 1920 × 1080.
    /// </summary>
    public static (int breite, int hoehe) Bildgroesse(uint modus) => modus switch
    {
        1853125441u or 1853125475u => (720, 486),
        1885432897u or 1885432940u => (720, 576),
        926052400u or 926052406u or 926052409u => (1280, 720),
        877146675u or 877146676u or 877146677u
            or 877146681u or 877146928u or 877147440u
            or 877147449u or 877147696u => (3840, 2160),
        944255539u or 944255540u or 944255541u
            or 944255545u or 944255792u or 944256304u
            or 944256313u or 944256560u => (7680, 4320),
        _ => (1920, 1080),
    };
}

/// <summary>
/// Die Markierung des Bildrands für ein Seitenverhältnis.
/// </summary>
public enum Bildrandmarkierung : uint
{
    /// <summary>
    /// Every member has an explicit number, so reordering or inserting members leaves the values
    /// unchanged. Aus is 0, which is also what default(Bildrandmarkierung) gives.
    /// </summary>
    Aus = 0,
    Auf16zu9 = 1,
    Auf9zu16 = 2,
}
