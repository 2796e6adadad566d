// Stand-in for the NetSparkleUpdater package, written for this project.
using System.Reflection;

namespace NetSparkleUpdater;

public sealed class AssemblyAccessor
{
    public string AssemblyVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
}

/// <summary>
/// What the updater knows about this installation. Nothing is stored between runs,
/// so every run counts as the first and no version is ever skipped.
/// </summary>
public sealed class Configuration
{
    public AssemblyAccessor AssemblyAccessor { get; } = new();
    public string ApplicationName { get; } = Assembly.GetEntryAssembly()?.GetName().Name ?? "";
    public string InstalledVersion => AssemblyAccessor.AssemblyVersion;
    public bool CheckForUpdate { get; } = true;
    public string LastVersionSkipped { get; } = "";
    public DateTime LastCheckTime { get; internal set; }
    public bool IsFirstRun { get; } = true;
    public bool PreviousVersionOfSoftwareRan { get; } = false;
}
