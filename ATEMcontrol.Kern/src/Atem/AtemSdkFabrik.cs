/*
 * Creates the switcher discovery COM object for the one target class and reports whether that
 * works. Erzeuge hands ZielKlasse to Versuche, which resolves the CLSID to a type and activates
 * it. Any failure becomes null, and Erzeuge then returns an empty label. FindeWeg runs the same
 * creation only as a probe. ServerDatei reads the registered server path independently of
 * activation.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Die AtemSdk-Fabrik: öffnet den Discovery-Knoten der Ziel-SDK-Fassung
/// über die registrierte COM-Klasse.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AtemSdkFabrik
{
    public const string ZielFassung = "9.0.2";

    public static readonly System.Guid ZielKlasse
        = new("4DB07DF8-72BE-4C0D-BBE6-03B9DFF59B3C");

    // neuesten-zuerst
    public static readonly (Guid kennung, string etikett)[] Kandidaten =
    [
        (new Guid("A9CDC765-3787-409D-A1E5-29F4F034A599"), "Switcher API 10.4.1"),
        (new Guid("3EFEA8DB-282F-4C23-B218-FC8A2FF0861E"), "Switcher API 10.2.1"),
        (new Guid("8A13D4FA-4801-48E3-BF68-442D63E34500"), "Switcher API 10.1.1"),
        (new Guid("B8C0BA7E-BDED-4B73-96A8-266AF1BC2D7A"), "Switcher API 9.8.3"),
        (new Guid("80FE9CCE-1DC9-4BA7-A45A-8297A04F0350"), "Switcher API 9.6.3"),
        (new Guid("4DB07DF8-72BE-4C0D-BBE6-03B9DFF59B3C"), "Switcher API 9.0.2"),
        (new Guid("ACB00FD2-ABE1-467F-A2D5-5D77001815D1"), "Switcher API 8.10"),
        (new Guid("9119E903-A6D0-4C05-80EF-C322D654D6DD"), "Switcher API 8.1.2"),
        (new Guid("449345CB-64CE-4DF0-AFEE-18C60A0ABE46"), "Switcher API 8.0.3"),
        (new Guid("F73F3A7A-9406-4A77-8601-E60CCA5066CB"), "Switcher API 8.0"),
        (new Guid("BA726CE9-B8F5-4B1B-AA00-1A2DF3998B45"), "Switcher API 7.5.2"),
        (new Guid("49895038-FB6D-4AF7-A637-7A92F09F8655"), "Switcher API 6.7"),
        (new Guid("C9F0A63F-69C5-40FD-84F6-A8632B0D65D6"), "Switcher API 6.4.1"),
        (new Guid("F2DC5149-9599-47E4-84B9-054C78A1A46D"), "Switcher API 4.0")
    ];

    internal static (IBMDSwitcherDiscovery? df, string lv) Erzeuge()
    {
        var df = Versuche(ZielKlasse);
        // The label is a literal that matches ZielFassung; change both together.
        if (df is not null) return (df, "Switcher API 9.0.2");
        return (null, "");
    }

    /// Nur prüfen, ob der Knoten öffnet; liefert das Etikett oder "".
    public static string FindeWeg()
    {
        var (df, lv) = Erzeuge();
        if (df is null) return "";
        // The object exists only for the check, so it is released here. Callers that need a live
        // object use Erzeuge and own what it returns.
        System.Runtime.InteropServices.Marshal.ReleaseComObject(df);
        return lv;
    }

    /// Der registrierte InprocServer32-Pfad der Klasse, sonst "".
    public static string ServerDatei(Guid kennung)
    {
        // The native CLSID table is searched before the Wow6432Node one, and the first non-empty
        // entry wins.
        foreach (var tabelle in new[] { "CLSID", @"Wow6432Node\CLSID" })
        {
            try
            {
                // The "B" format writes the GUID in braces, giving a key such as
                // CLSID\{…}\InprocServer32.
                using var schlüssel = Registry.ClassesRoot
                    .OpenSubKey($@"{tabelle}\{kennung:B}\InprocServer32");
                // GetValue(null) reads the key's default value; a missing, non-string or empty
                // value moves on to the next table.
                if (schlüssel?.GetValue(null) is string datei && datei.Length > 0)
                    return datei;
            }
            catch (Exception)
            {
            }
        }

        return "";
    }

    private static IBMDSwitcherDiscovery? Versuche(Guid kennung)
    {
        try
        {
            var klasse = Type.GetTypeFromCLSID(kennung);
            if (klasse is null) return null;
            // If the object does not implement IBMDSwitcherDiscovery, `as` yields null; activation
            // errors land in the catch below.
            return Activator.CreateInstance(klasse) as IBMDSwitcherDiscovery;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
