namespace Zalredex.Core;

/// <summary>
/// The project's release public key (EC P-256, SubjectPublicKeyInfo DER). Update manifests and
/// download grants are signed with its private half; an empty key would turn verification off.
/// </summary>
public static class ReleaseKey
{
    public static byte[] PublicKeyDer { get; } = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdVBjvFuJKWJEj0QDRa8LvwwrZEVwJOaKzDUCWOgpL3EJ0MSq//ps3+3Cr85avQzXqGBn5cCX9rauUusfmbrn9w==");
}
