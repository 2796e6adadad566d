// Stand-in for the NetSparkleUpdater package, written for this project.
using NetSparkleUpdater.Enums;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers;

/// <summary>
/// Checks base64 Ed25519 signatures against the public key given as base64.
/// The key file name is not read; the key always comes from the constructor.
/// </summary>
public sealed class Ed25519Checker
{
    private readonly Ed25519PublicKeyParameters _schluessel;

    public Ed25519Checker(SecurityMode mode, string publicKey, string publicKeyFile)
    {
        _schluessel = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey));
    }

    public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
    {
        byte[] signaturBytes;
        try
        {
            signaturBytes = Convert.FromBase64String(signature.Trim());
        }
        catch (FormatException)
        {
            return ValidationResult.Invalid;
        }
        var pruefer = new Ed25519Signer();
        pruefer.Init(false, _schluessel);
        pruefer.BlockUpdate(dataToVerify, 0, dataToVerify.Length);
        return pruefer.VerifySignature(signaturBytes) ? ValidationResult.Valid : ValidationResult.Invalid;
    }
}
