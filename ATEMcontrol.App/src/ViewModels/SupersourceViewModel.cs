using ATEMcontrol.Kern.SuperSource;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Eine Raster-Wahl: der <c>Wert</c>, den der Mischer kennt, und wie ihn der Bediener sieht.
/// </summary>
public sealed record RasterWahl(Raster Wert, string Name)
{
    /// <summary>Die Auswahl zeigt den Namen.</summary>
    public override string ToString() => Name;
}

/// <summary>
/// Eine Formen-Wahl: der <c>Wert</c>, den der Mischer kennt, und wie ihn der Bediener sieht.
/// </summary>
public sealed record MaskenformWahl(Maskenform Wert, string Name)
{
    /// <summary>Die Auswahl zeigt den Namen.</summary>
    public override string ToString() => Name;
}
