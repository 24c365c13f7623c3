using System.Security.Cryptography;

namespace Zalredex.Device;

/// <summary>
/// Kurulum tanımlayıcısı: her kurulum için rastgele 32 bayt üretilip CurrentUser-DPAPI ile
/// şifreli olarak dosyaya yazılır; dışarıya yalnız bu baytların hash'i verilir.
/// </summary>
public sealed class InstallIdentity
{
    private readonly string _path;

    public InstallIdentity(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Creates the directory up front so the first write in LoadOrCreateHash cannot fail
        // because the folder is missing.
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "device.bin");
    }

    public string FilePath => _path;

    /// <summary>
    /// Dosyadaki DPAPI-şifreli 32 bayt okunur; yoksa ya da okunamazsa yenisi üretilip yazılır.
    /// Dönüş: baytların lowercase-hex gösteriminin SHA-256'sı.
    /// </summary>
    public string LoadOrCreateHash()
    {
        byte[]? raw = TryLoad();
        if (raw is null)
        {
            // A failed load for any reason, including a wrong length, overwrites the existing file
            // with a new secret, so the returned hash changes.
            raw = RandomNumberGenerator.GetBytes(32);
            // Protected with CurrentUser scope, so a different user account or machine cannot
            // decrypt the file and will make a new one.
            var protectedData = ProtectedData.Protect(raw, optionalEntropy: null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_path, protectedData);
        }
        // Hashes the lower-case hex text of the bytes rather than the raw bytes, so the same 32
        // bytes always give the same hash.
        return Hashing.Sha256Hex(Convert.ToHexString(raw).ToLowerInvariant());
    }

    private byte[]? TryLoad()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }
            var unprotected = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            // Any length other than 32 is treated as missing, which leads to a new secret being
            // generated.
            return unprotected.Length == 32 ? unprotected : null;
        }
        catch (CryptographicException)
        {
            return null; // bozuk/taşınmış dosya → yeni üret
        }
        catch (IOException)
        {
            return null;
        }
    }
}
