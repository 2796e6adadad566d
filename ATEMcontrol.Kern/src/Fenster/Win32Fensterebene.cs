using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ATEMcontrol.Kern.Fenster;

/// <summary>
/// Legt ein Fenster unter Windows auf die Ebene des Schreibtischs: ohne Eintrag in der
/// Taskleiste, ohne Fokus zu nehmen, hinter allen anderen Fenstern.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Win32Fensterebene
{
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x00000080;
    private const long WsExNoActivate = 0x08000000;
    private static readonly IntPtr HwndBottom = new(1);
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr fenster, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr fenster, int index, IntPtr wert);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr fenster, IntPtr danach, int x, int y, int breite, int hoehe, uint flaggen);

    /// <summary>Setzt die Stile und schiebt das Fenster nach unten.</summary>
    public static void StileSetzen(IntPtr fenster)
    {
        var stil = GetWindowLongPtr(fenster, GwlExStyle).ToInt64() | WsExToolWindow | WsExNoActivate;
        SetWindowLongPtr(fenster, GwlExStyle, new IntPtr(stil));
        SetWindowPos(fenster, HwndBottom, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpNoActivate);
    }
}
