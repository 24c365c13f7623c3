using System.IO;
using Microsoft.Win32;

namespace Zalredex.App.Services;

/// <summary>
/// Windows'a kayıt: başlangıçta çalışma, kısayollar, zalredex:// bağlantıları ve bildirim kimliği.
/// The setup's SetupCore.RemoveRegistration removes exactly what Register and SetStartupEnabled write.
/// </summary>
public static class WindowsIntegration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Zalredex";
    private const string ShortcutName = "Çevirihane.lnk";

    /// <summary>
    /// This is the path of the running process, so registration always points at the exe that
    /// performs it.
    /// </summary>
    private static string ExePath => Environment.ProcessPath!;

    public static bool IsStartupEnabled()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        // A missing value, an empty one or one that isn't a string all count as off.
        return !string.IsNullOrEmpty(run?.GetValue(RunValue) as string);
    }

    /// <summary>Windows ile başlatmayı açar ya da kapatır; yazılamazsa false.</summary>
    public static bool SetStartupEnabled(bool enabled)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so that spaces in it survive. The app is then started with
            // --minimized.
            if (enabled) run.SetValue(RunValue, $"\"{ExePath}\" --minimized");
            else run.DeleteValue(RunValue, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            AppLog.Warn("Windows ile başlatma ayarı yazılamadı: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// <c>Zalredex.exe --kayit [--masaustu]</c>: Başlat menüsü (ve istenirse masaüstü) kısayolu,
    /// zalredex:// bağlantıları ve bildirim kimliği. Each step that fails is logged and the rest still run.
    /// </summary>
    public static void Register(bool desktopShortcut)
    {
        var exe = ExePath;
        Try("bağlantı şeması", () =>
        {
            using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\zalredex");
            scheme.SetValue("", "URL:Çevirihane");
            scheme.SetValue("URL Protocol", "");
            using var icon = scheme.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{exe}\",0");
            using var command = scheme.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        });
        Try("bildirim kimliği", () =>
        {
            // This key name has to match ToastService.AppUserModelId, or toasts won't show this
            // name and icon.
            using var id = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + ToastService.AppUserModelId);
            id.SetValue("DisplayName", "Çevirihane");
            id.SetValue("IconUri", exe);
        });
        Try("Başlat menüsü kısayolu", () => CreateShortcut(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", ShortcutName), exe));
        if (desktopShortcut)
        {
            Try("masaüstü kısayolu", () => CreateShortcut(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName), exe));
        }
    }

    private static void CreateShortcut(string path, string target)
    {
        // The Start menu Programs folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The WScript.Shell COM object is used through late binding, so a wrong member name only
        // fails at run time.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        var shortcut = shell.CreateShortcut(path);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        shortcut.Description = "Çevirihane";
        shortcut.Save();
    }

    /// <summary>
    /// Every exception is logged and swallowed. That lets the remaining registration steps still
    /// run.
    /// </summary>
    private static void Try(string step, Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            AppLog.Warn($"Kayıt adımı başarısız ({step}): {ex.Message}");
        }
    }
}
