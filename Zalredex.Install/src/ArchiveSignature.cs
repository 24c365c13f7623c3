using System.Globalization;
using System.Text;
using Zalredex.Updater;

namespace Zalredex.Install;

/// <summary>
/// İndirme izninin imzası: yayın anahtarıyla (ES256) "çeviri no|sha256|boyut" metni üzerinde.
/// Üç değerden biri değişirse imza tutmaz.
/// </summary>
public static class ArchiveSignature
{
  public static bool Verify(int translationId, string sha256, long? size, string signature) =>
      SignatureVerifier.Verify(Message(translationId, sha256, size), signature);

  /// <summary>UTF-8 of "{id}|{sha256 lowercase}|{size}"; the size is empty when unknown.</summary>
  private static byte[] Message(int translationId, string sha256, long? size) =>
      Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture,
          $"{translationId}|{sha256.ToLowerInvariant()}|{size}"));
}
