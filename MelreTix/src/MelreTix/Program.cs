using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MelreTix
{
    /// <summary>
    /// <c>/UNINSTALL [/SILENT]</c> kaldırır; <c>/SILENT</c> tek başına penceresiz kurar ya da günceller
    /// (programın kendi güncellemesi böyle çalıştırır) ve programı simge durumunda başlatır; başka her
    /// durumda kurulum penceresi açılır. Sessiz kurulum 0 (tamam), 1 (başarısız) ya da 2 (program
    /// kapanmadı) döndürür.
    /// </summary>
    internal static class Program
    {
        private const string Title = "Çevirihane Kurulumu";

        /// <summary>Çalışan kurucunun (ya da kaldırıcının) tam yolu.</summary>
        public static string SelfPath => typeof(Program).Assembly.Location;

        [STAThread]
        private static int Main(string[] args)
        {
            if (HasFlag(args, "/UNINSTALL"))
            {
                return Uninstall.Run(args, HasFlag(args, "/SILENT"));
            }

            if (HasFlag(args, "/SILENT"))
            {
                var folder = ResolveInstallFolder(null);
                // Güncellemeyi başlatan program kapanırken biraz beklenir.
                if (!SetupCore.WaitForAppExit(folder, TimeSpan.FromSeconds(30)))
                {
                    return 2;
                }

                var result = Install(folder, false, true, true, null);
                if (!result.Success)
                {
                    MessageBox.Show(result.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return result.Success ? 0 : 1;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
            return 0;
        }

        /// <summary>Verilen klasörü (adı Zalredex değilse içindeki Zalredex'i), yoksa kurulu ya da varsayılan klasörü döndürür.</summary>
        public static string ResolveInstallFolder(string explicitOrNull)
        {
            return explicitOrNull != null
                ? SetupCore.ResolveChosenFolder(explicitOrNull)
                : SetupCore.FindExistingInstall() ?? SetupCore.DefaultAppFolder;
        }

        /// <returns><c>ad=değer</c> biçimindeki argümanın değeri; yoksa null</returns>
        public static string ArgValue(string[] args, string name)
        {
            var arg = args.FirstOrDefault(a => a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase));
            return arg?.Substring(name.Length + 1);
        }

        public static bool HasFlag(string[] args, string flag)
        {
            return args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }

        /// <returns>Kurucuya gömülü paket; kurucu paketsiz derlendiyse null</returns>
        internal static Stream OpenPayload() => typeof(Program).Assembly.GetManifestResourceStream("payload.zip");

        /// <summary>
        /// Paketi kurar, kurucunun kopyasını kaldırıcı olarak klasöre koyar, kaldırma kaydını yazar,
        /// programın kendi kaydını yaptırır ve istenirse onu başlatır. Hata fırlatmaz, sonucu döndürür.
        /// </summary>
        internal static SetupResult Install(string folder, bool desktopShortcut, bool launch, bool minimized, IProgress<int> progress)
        {
            using (var payload = OpenPayload())
            {
                if (payload == null)
                {
                    return SetupResult.Fail("Bu kurucuda kurulum paketi yok.");
                }

                var result = SetupCore.InstallFiles(payload, folder, progress);
                if (!result.Success)
                {
                    return result;
                }
            }

            try
            {
                // Takas klasörü baştan kurduğu için kaldırıcı ancak şimdi yerine konabilir.
                File.Copy(SelfPath, Path.Combine(folder, SetupCore.UninstallerExe), true);
                SetupCore.WriteUninstallEntry(folder, typeof(Program).Assembly.GetName().Version.ToString(3));
                SetupCore.RunAppRegistration(folder, desktopShortcut);
                if (launch)
                {
                    SetupCore.LaunchApp(folder, minimized);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception
                                           or System.Security.SecurityException or InvalidOperationException)
            {
                return SetupResult.Fail("Dosyalar kuruldu, ancak kurulum tamamlanamadı: " + ex.Message);
            }

            return SetupResult.Ok;
        }
    }
}
