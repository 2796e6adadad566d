// Stand-in for the NetSparkleUpdater package, written for this project.
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater;

public sealed class UpdateInfo(UpdateStatus status, List<AppCastItem> updates)
{
    public UpdateStatus Status { get; } = status;

    /// <summary>Newer versions for this operating system, newest first.</summary>
    public List<AppCastItem> Updates { get; } = updates;
}
