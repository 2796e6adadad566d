/*
 * Enumerates the kinds of failure that switcher client errors are sorted into.
 */
namespace ATEMcontrol.Kern.Atem;

public enum AtemClientErrorKind
{
    SdkUnavailable,
    NotConnected,
    ConnectionFailed,
    FeatureUnavailable,
    UnknownInput,
    OperationFailed,
    InvalidLabel,
}
