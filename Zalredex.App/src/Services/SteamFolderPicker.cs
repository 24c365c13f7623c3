/*
 * Lets the user pick a Steam folder by hand and stores the normalized library path under
 * AppSettings.Keys.SteamPath, where Describe reads it back. Reset writes a blank value. Describe
 * treats a blank value as no manual choice and falls back to SteamLibraryScanner.FindSteamPath.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Zalredex.App.Windows;
using Zalredex.Core;

namespace Zalredex.App.Services;

/// <summary>
/// Elle Steam klasörü seçimi. Seçilen değer ayar olarak kalıcı saklanır.
/// </summary>
public static class SteamFolderPicker
{
    /// <summary>Klasör seçtirir; geçerli bir Steam kütüphanesi kabul edilirse ayar olarak saklar.</summary>
    public static bool Pick(Window owner)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Steam klasörünü seçin — Steam'in kurulu olduğu ya da oyun kitaplığınızın bulunduğu klasör",
        };
        var current = App.Settings.Get(AppSettings.Keys.SteamPath);
        // The dialog starts at the saved folder only if that folder still exists.
        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
            dlg.InitialDirectory = current;

        // A cancelled or closed dialog returns false and leaves settings untouched.
        if (dlg.ShowDialog(owner) != true) return false;

        // A null result means no library was recognised. Otherwise the normalized path is stored,
        // which may differ from the raw folder the user picked.
        var library = Steam.SteamLibraryScanner.NormalizePickedFolder(dlg.FolderName!);
        if (library is null)
        {
            AppDialog.Show(
                "Bu klasörde Steam bulunamadı",
                "Seçtiğiniz klasörde “steamapps” klasörü yok. Steam'in kurulu olduğu klasörü (ör. D:\\Steam) ya da oyun kitaplığınızı (ör. D:\\SteamLibrary) seçin.",
                DialogKind.Warning, null, "Tamam", owner);
            return false;
        }

        App.Settings.Set(AppSettings.Keys.SteamPath, library);
        AppLog.Info("Steam klasörü elle seçildi.");
        return true;
    }

    public static void Reset() => App.Settings.Set(AppSettings.Keys.SteamPath, "");

    /// <summary>Şu anki durumu tek satırda anlatır.</summary>
    public static string Describe()
    {
        var manual = App.Settings.Get(AppSettings.Keys.SteamPath);
        if (!string.IsNullOrWhiteSpace(manual))
            return Directory.Exists(manual) ? $"Elle seçildi: {manual}" : $"Seçilen klasör şu an yok ({manual}); otomatik bulunanla devam ediliyor.";

        var auto = Steam.SteamLibraryScanner.FindSteamPath();
        return auto is null ? "Otomatik bulunamadı. Steam'i başka bir yere kurduysanız klasörü seçin." : $"Otomatik bulundu: {auto}";
    }
}
