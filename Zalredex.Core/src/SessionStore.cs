namespace Zalredex.Core;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Persists the user's <see cref="StoredSession"/> as a machine- and
/// user-bound blob. The key lives in <c>CurrentUser</c> DPAPI scope, so no
/// other account — and no copy of the home directory — can decrypt it.
/// </summary>
public sealed class SessionStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy. Changing this string makes every existing
    /// session file undecryptable, so Load would delete it and the user would have to log in again.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("Zalredex.Desktop.Session.v2");

    private readonly string _path;

    /// <param name="directory">
    /// Defaults to <see cref="AppConfig.AppDataDirectory"/>.
    /// </param>
    public SessionStore(string? directory = null)
    {
        string dir = directory ?? AppConfig.AppDataDirectory;
        // Creating the directory here lets Save write its temporary file without checking first.
        // It does nothing if the directory already exists.
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "session.bin");
    }

    public string FilePath => _path;

    public StoredSession? Load()
    {
        // A missing file means no saved session. That is the normal first-run state, not an error.
        if (!File.Exists(_path)) return null;

        try
        {
            byte[] cipher = File.ReadAllBytes(_path);
            byte[] plain = ProtectedData.Unprotect(
                cipher,
                Entropy,
                DataProtectionScope.CurrentUser);
            // A file holding the JSON literal null deserializes to null, which callers already
            // treat as no session.
            return JsonSerializer.Deserialize<StoredSession>(plain);
        }
        catch (CryptographicException)
        {
            // A blob from another user or machine cannot be decrypted.
            // A session that cannot be recovered is a session gone:
            // discard it and show the login screen.
            TryDelete();
            return null;
        }
        catch (JsonException)
        {
            // A valid DPAPI blob that no longer fits StoredSession.
            // Corrupt must delete, not crash at startup.
            TryDelete();
            return null;
        }
        catch (IOException)
        {
            // Transient (file locked by a concurrent write or backup) — the
            // session file is still intact, so do not destroy it.
            return null;
        }
    }

    public void Save(StoredSession session)
    {
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(session);
        byte[] cipher = ProtectedData.Protect(
            plain,
            Entropy,
            DataProtectionScope.CurrentUser);
        // Write-then-move so a crash mid-write can never leave a truncated
        // blob at the real path.
        string tmp = $"{_path}.tmp";
        File.WriteAllBytes(tmp, cipher);
        File.Move(tmp, _path, overwrite: true);
        // Only the plaintext is cleared. The cipher is readable only by the same Windows account.
        CryptographicOperations.ZeroMemory(plain);
    }

    public void Clear() => TryDelete();

    /// <summary>
    /// A failed delete is ignored and leaves the file in place. The next Load meets it again and
    /// retries the delete.
    /// </summary>
    private void TryDelete()
    {
        try
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
