// Stand-in for the NetSparkleUpdater package, written for this project.
namespace NetSparkleUpdater.Enums;

/// <summary>Only strict checking: nothing is accepted without a valid signature.</summary>
public enum SecurityMode
{
    Strict
}

public enum UpdateStatus
{
    UpdateAvailable,
    UpdateNotAvailable,
    UserSkipped,
    CouldNotDetermine
}

public enum ValidationResult
{
    Valid,
    Invalid
}
