// Stand-in for the NetSparkleUpdater package, written for this project.
namespace NetSparkleUpdater.Events;

public delegate void DownloadEvent(AppCastItem item, string path);

public delegate void DownloadErrorEvent(AppCastItem item, string? path, Exception exception);

public delegate void ItemDownloadProgressEvent(object sender, AppCastItem item, ItemDownloadProgressEventArgs args);

public delegate Task CloseApplicationAsyncEvent();

/// <summary>
/// Carries only the percentage; the real library's arguments also carry the bytes received and the
/// total to receive.
/// </summary>
public sealed class ItemDownloadProgressEventArgs(int progressPercentage) : EventArgs
{
    public int ProgressPercentage { get; } = progressPercentage;
}
