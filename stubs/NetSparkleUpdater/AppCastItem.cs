// Stand-in for the NetSparkleUpdater package, written for this project.
namespace NetSparkleUpdater;

/// <summary>One &lt;item&gt; of the appcast, taken from its &lt;enclosure&gt;.</summary>
public sealed class AppCastItem
{
    public string? Version { get; set; }
    public string? DownloadLink { get; set; }
    public string? DownloadSignature { get; set; }
    public string? OperatingSystem { get; set; }
    public long UpdateSize { get; set; }
}
