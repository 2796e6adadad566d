/*
 * Answers the setup search's three questions on Windows: the default value of a key under
 * HKEY_LOCAL_MACHINE, whether a file exists, and which files of a given name lie below a folder.
 * Programmordner holds both the 64-bit and the 32-bit Program Files paths. Registry and
 * enumeration failures come back as null or an empty list rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ATEMcontrol.App;

/// <summary>Die Rechnersicht unter Windows.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSetupSicht : ISetupSicht
{
    public IReadOnlyList<string> Programmordner { get; } =
    [
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
    ];

    public string? Registrierungswert(string schluessel)
    {
        try
        {
            using var von = Registry.LocalMachine.OpenSubKey(schluessel);
            // GetValue(null) reads the key's unnamed default value; a missing key or a non-string
            // value yields null.
            return von?.GetValue(null) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public bool DateiVorhanden(string pfad) => File.Exists(pfad);

    public IEnumerable<string> DateienSuchen(string ordner, string dateiname, int tiefe)
    {
        if (!Directory.Exists(ordner))
            return [];
        // ToList runs the lazy enumeration inside the try, so errors raised during iteration are
        // also caught here.
        try
        {
            // Eine Ebene, in der der Zugriff verweigert wird, ist für die Suche keine.
            return Directory.EnumerateFiles(ordner, dateiname, new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = tiefe,
                IgnoreInaccessible = true,
            }).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }
}
