/*
 * Stands in for the Standard.Licensing library, which NuGet does not serve: the validation chain
 * LicenseService calls, Validate().Signature(publicKey).AssertValidLicense(). It checks only the
 * signature; the caller applies its own clock to the expiration.
 */
using System.Security.Cryptography;

namespace Standard.Licensing.Validation;

/// <summary>One reason a licence does not pass.</summary>
public interface IValidationFailure
{
}

/// <summary>The start of the checks of one licence.</summary>
public sealed class LicenseValidation
{
    readonly License _license;

    internal LicenseValidation(License license) => _license = license;

    /// <summary>
    /// Checks the signature against <paramref name="publicKey"/>, a base64 DER
    /// SubjectPublicKeyInfo of a P-256 key.
    /// </summary>
    public SignatureValidation Signature(string publicKey) => new(_license, publicKey);
}

/// <summary>The signature check of a licence, run by <see cref="AssertValidLicense"/>.</summary>
public sealed class SignatureValidation
{
    readonly License _license;
    readonly string _publicKey;

    internal SignatureValidation(License license, string publicKey)
    {
        _license = license;
        _publicKey = publicKey;
    }

    /// <summary>
    /// No failures when the ECDSA P-256 / SHA-256 signature verifies over the licence's signed
    /// bytes; one failure when it does not, or when the key is not a P-256 key.
    /// </summary>
    public IEnumerable<IValidationFailure> AssertValidLicense()
    {
        bool valid;
        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKey), out _);
            valid = key.KeySize == 256
                && key.VerifyData(_license.SignedBytes(), _license.Signature, HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            valid = false;
        }
        return valid ? [] : [new InvalidSignature()];
    }

    sealed class InvalidSignature : IValidationFailure
    {
    }
}
