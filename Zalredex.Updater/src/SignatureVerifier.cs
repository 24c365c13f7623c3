using System.Security.Cryptography;
using Zalredex.Core;

namespace Zalredex.Updater;

/// <summary>
/// Yayın imzalarını yalnızca gömülü genel anahtarla denetler.
/// Anahtar gömülü değilse <see cref="IsConfigured"/> false döner ve hiçbir imza doğrulanmaz.
/// </summary>
public static class SignatureVerifier
{
    static byte[] PublicKeyDer => ReleaseKey.PublicKeyDer;

    public static bool IsConfigured => PublicKeyDer.Length > 0;

    public static bool Verify(ReadOnlySpan<byte> content, string signatureBase64) =>
        Verify(content, signatureBase64, PublicKeyDer);

    internal static bool Verify(ReadOnlySpan<byte> content, string signatureBase64, byte[] publicKeyDer)
    {
        // An empty key means none is embedded, so every signature fails rather than being
        // accepted.
        if (publicKeyDer.Length == 0) return false;

        if (string.IsNullOrWhiteSpace(signatureBase64)) return false;

        byte[] signature;
        // Surrounding whitespace is trimmed; malformed Base64 counts as a failed verification, not
        // an exception.
        try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }

        try
        {
            using var ecdsa = ECDsa.Create();
            // A key that cannot be imported, like a malformed signature, throws
            // CryptographicException and yields false.
            ecdsa.ImportSubjectPublicKeyInfo(publicKeyDer, out _);

            // ES256: SubjectPublicKeyInfo anahtar, DER imza; içerik olduğu gibi doğrulanır.
            return ecdsa.VerifyData(content, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException) { return false; }
    }
}
