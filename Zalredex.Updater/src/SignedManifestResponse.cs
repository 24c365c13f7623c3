namespace Zalredex.Updater;

/// <summary>Sürüm denetimi yanıtı: base64 manifesto ve onun üzerindeki base64 DER ES256 imza.</summary>
public sealed record SignedManifestResponse
{
    public string? Manifest { get; init; }
    public string? Signature { get; init; }
}
