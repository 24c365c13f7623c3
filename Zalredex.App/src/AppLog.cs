/*
 * Writes local diagnostic log lines and builds a zip of them that the user can share. Every Info,
 * Warn and Error call passes its text through Redact and then hands it to one shared LogWriter.
 * That writer looks up the Directory property on every append, so a folder set by
 * UseDirectoryForTests applies to all later writes. The Report methods turn process and GC figures
 * into Info lines and swallow the measurement errors they expect. Cleanup and
 * CreateDiagnosticBundle both work on the zalredex-*.log files in that folder; the bundle copies
 * them next to a summary text in a temporary folder and zips the result.
 */
namespace Zalredex.App
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;
    using Zalredex.App.Theme;
    using Zalredex.Core;

    /// <summary>Yerel teşhis kaydı. Bulut, telemetri ve otomatik gönderim yoktur.</summary>
    public static class AppLog
    {
        /// <summary>
        /// Null until Directory is first read or UseDirectoryForTests runs; after that it holds the
        /// folder every write goes to.
        /// </summary>
        private static string? _directory;

        /// <summary>Günlük klasörünün değiştirilmesini koruyan kilit.</summary>
        private static readonly System.Threading.Lock Gate=new();

        /// <summary>Bir günün dosyasının üst sınırı.</summary>
        internal const long DailyLimitBytes=20L*1024*1024;

        /// <summary>Bellek izlemesi ortam değişkeni "1" olduğunda açıktır.</summary>
        public static bool MemoryTrace{get;}=string.Equals(Environment.GetEnvironmentVariable("ZALREDEX_MEMTRACE"),"1",StringComparison.Ordinal);

        /// <summary>
        /// The folder is passed as a lambda rather than a value, so the writer asks Directory on
        /// every append; the one-minute window is how long an identical line is counted instead of
        /// written again.
        /// </summary>
        private static readonly LogWriter Writer=new(() => Directory,DailyLimitBytes,TimeSpan.FromMinutes(1));

        /// <summary>Günlüğe yazılmadan önce belirteçler, parola alanları, JWT'ler, uzun opak belirteçler ve
        /// kullanıcı klasörü adları maskelenir.</summary>
        private static readonly Regex BearerPattern=new("(?i)\\bBearer\\s+[A-Za-z0-9._\\-+/=]+",RegexOptions.Compiled);
        /// <summary>
        /// Keeps the matched field name and replaces its value, so "password: abc" becomes
        /// "password=***"; matching ignores case, and the value ends at whitespace, a quote, comma,
        /// semicolon or closing brace.
        /// </summary>
        private static readonly Regex SecretFieldPattern=new("(?i)\\b(token|password|sifre|parola|secret|apikey|api_key|code|accessToken|refreshToken|downloadToken)\\b\\s*[=:]\\s*[\"']?[^\\s\"',;}]+",RegexOptions.Compiled);
        /// <summary>
        /// Any run of 40 or more letters, digits, underscores or hyphens is masked, including long
        /// identifiers that are not secrets.
        /// </summary>
        private static readonly Regex LongOpaqueTokenPattern=new("\\b[A-Za-z0-9_\\-]{40,}\\b",RegexOptions.Compiled);
        private static readonly Regex JwtPattern=new("\\b[A-Za-z0-9_\\-]{16,}\\.[A-Za-z0-9_\\-]{10,}\\.[A-Za-z0-9_\\-]{10,}\\b",RegexOptions.Compiled);
        /// <summary>
        /// Masks only the folder name that follows a drive letter and \Users\, e.g.
        /// "C:\Users\someone\Desktop" becomes "C:\Users\***\Desktop"; paths under other roots pass
        /// through unchanged.
        /// </summary>
        private static readonly Regex UserPathPattern=new("(?i)([A-Z]:\\\\Users\\\\)([^\\\\/:*?\"<>|\\r\\n]+)",RegexOptions.Compiled);

        /// <summary>
        /// The ??= fills the field only when UseDirectoryForTests has not already set it, creating
        /// the folder on first use.
        /// </summary>
        public static string Directory => _directory??=EnsureDirectory();

        /// <summary>
        /// Creates the folder and points all later writes at it; LogWriter sees the new path on its
        /// next append and restarts its byte count for that file.
        /// </summary>
        internal static void UseDirectoryForTests(string path)
        {
            using(Gate.EnterScope())
            {
                System.IO.Directory.CreateDirectory(path);
                _directory=path;
            }
        }

        private static string EnsureDirectory()
        {
            // Logs go in a logs subfolder of the app data folder; CreateDirectory does nothing if
            // the folder already exists.
            string directory=System.IO.Path.Combine(AppConfig.AppDataDirectory,"logs");
            System.IO.Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>Başlangıç milestone'u; süreç açıldığından bu yana geçen süreyi ve bellek ölçümünü günlüğe kaydeder.</summary>
        public static void ReportStartupMilestone(string name)
        {
            try
            {
                using var process=Process.GetCurrentProcess();
                // Both values are local time, so the difference is the time since the process
                // started, not since this class loaded.
                var elapsed=DateTime.Now-process.StartTime;
                double managedMb=GC.GetTotalMemory(false)/(1024.0*1024.0);
                double workingSetMb=process.WorkingSet64/(1024.0*1024.0);
                // Invariant formatting keeps a dot as the decimal separator whatever the user's
                // culture, so lines read the same on every machine.
                Info(FormattableString.Invariant($"ÖLÇÜM {name}: {elapsed.TotalMilliseconds:F0} ms · çalışma seti {workingSetMb:F1} MB · yönetilen yığın {managedMb:F1} MB"));
            }
            catch(Exception ex) when(ex is InvalidOperationException or PlatformNotSupportedException)
            {
                // Ölçüm asla uygulamanın düşmesine yol açmamalı.
            }
        }

        /// <summary>Belleği tek tip ölçer: önce toplama yapılır ve bekleyen sonlandırmalar boşaltılır, sonra ölçülür.</summary>
        public static void ReportMemory(string name)
        {
            try
            {
                // Collect, wait, collect: objects with finalizers are freed only by the second
                // collection, after their finalizers have run, so the figures below leave out that
                // garbage.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                using var process=Process.GetCurrentProcess();
                double managedMb=GC.GetTotalMemory(false)/(1024.0*1024.0);
                double workingSetMb=process.WorkingSet64/(1024.0*1024.0);
                double privateMb=process.PrivateMemorySize64/(1024.0*1024.0);
                // If there is no thumbnail cache yet, the cache figure is 0 MB instead of an
                // exception.
                double cacheMb=(App.Thumbnails?.MemoryUsageBytes??0)/(1024.0*1024.0);
                Info(FormattableString.Invariant($"BELLEK {name}: çalışma seti {workingSetMb:F1} MB · özel {privateMb:F1} MB · yönetilen {managedMb:F1} MB · gen2 {GC.CollectionCount(2)} · kapak önbelleği {cacheMb:F1} MB · canlı {LeakTracker.Summarize()}"));
            }
            catch(Exception ex) when(ex is InvalidOperationException or PlatformNotSupportedException)
            {
                // Ölçüm asla uygulamanın düşmesine yol açmamalı.
            }
        }

        /// <summary>Verilen çalışma süresini ve o anki bellek ölçümünü günlüğe düşürür.</summary>
        public static void ReportTiming(string name, TimeSpan elapsed)
        {
            try
            {
                using var process=Process.GetCurrentProcess();
                double managedMb=GC.GetTotalMemory(false)/(1024.0*1024.0);
                double workingSetMb=process.WorkingSet64/(1024.0*1024.0);
                Info(FormattableString.Invariant($"ÖLÇÜM {name}: {elapsed.TotalMilliseconds:F0} ms · çalışma seti {workingSetMb:F1} MB · yönetilen yığın {managedMb:F1} MB"));
            }
            catch(Exception ex) when(ex is InvalidOperationException or PlatformNotSupportedException)
            {
            }
        }

        public static void Info(string message)=>Write("BILGI",message);
        public static void Warn(string message)=>Write("UYARI",message);
        /// <summary>
        /// Only the exception's type name and message are kept, with no stack trace or inner
        /// exceptions, and that text is redacted together with the message.
        /// </summary>
        public static void Error(string message,Exception? exception=null)=>Write("HATA",exception is null?message:$"{message} :: {exception.GetType().Name}: {exception.Message}");

        private static void Write(string level,string message)
        {
            // Ayrıntı düzeyine bakılmaksızın her satır yazılmadan önce maskelenir.
            Writer.Write(level,Redact(message));
        }

        /// <summary>Yedi günden eski günlük dosyalarını siler.</summary>
        public static void Cleanup()
        {
            try
            {
                // Files last written more than seven days before now are removed, so today's log
                // never qualifies.
                var cutoff=DateTime.Now.AddDays(-7);
                // Reading Directory creates the folder if needed; an error while enumerating it
                // falls to the outer catches and quietly ends the whole cleanup.
                foreach(var file in System.IO.Directory.EnumerateFiles(Directory,"zalredex-*.log"))
                {
                    // Age is judged by last write time, not by the date in the file name. A file
                    // that cannot be deleted is skipped; the others are still cleaned up.
                    try
                    {
                        if(System.IO.File.GetLastWriteTime(file)<cutoff)
                            System.IO.File.Delete(file);
                    }
                    catch(Exception ex) when(ex is System.IO.IOException or System.UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch(System.IO.IOException)
            {
                // Temizlik: başka bir süreç dosyayı tutuyor olabilir.
            }
            catch(System.UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Applies the patterns in a fixed order: Bearer headers, named secret fields, JWTs, long
        /// opaque runs, then user folder names. JWT runs before the 40-character rule so a token
        /// with short segments is masked whole. The "***" left by earlier steps matches none of the
        /// later patterns. Null or empty input gives an empty string.
        /// </summary>
        public static string Redact(string input)
        {
            if(string.IsNullOrEmpty(input))return string.Empty;
            string output=BearerPattern.Replace(input,"Bearer ***");
            // The name keeps its written case, e.g. "apiKey=abc123" becomes "apiKey=***"; because
            // "code" is in the list, any "code=..." value is masked too.
            output=SecretFieldPattern.Replace(output,m=>m.Groups[1].Value+"=***");
            output=JwtPattern.Replace(output,"***");
            output=LongOpaqueTokenPattern.Replace(output,"***");
            output=UserPathPattern.Replace(output,m=>m.Groups[1].Value+"***");
            return output;
        }

        /// <summary>Günlükleri ve makine özetini kullanıcının elle paylaşabileceği bir zip dosyasında toplar.</summary>
        public static string CreateDiagnosticBundle(string? steamSummary=null)
        {
            // The name carries the local time to the second, so two bundles made in the same
            // second share a name; the older one is deleted below.
            string bundle=System.IO.Path.Combine(AppConfig.AppDataDirectory,$"zalredex-teshis-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            // A fresh GUID-named folder under the temp path keeps concurrent bundle runs from
            // mixing their files.
            string staging=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"zalredex-teshis-"+Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(staging);
            try
            {
                foreach(var file in System.IO.Directory.EnumerateFiles(Directory,"zalredex-*.log"))
                    System.IO.File.Copy(file,System.IO.Path.Combine(staging,System.IO.Path.GetFileName(file)));

                var summary=new StringBuilder();
                summary.AppendLine(CultureInfo.InvariantCulture,$"Sürüm       : {AppConfig.AppVersion}");
                summary.AppendLine(CultureInfo.InvariantCulture,$"Windows     : {Environment.OSVersion.Version}");
                summary.AppendLine(CultureInfo.InvariantCulture,$"64-bit      : {Environment.Is64BitOperatingSystem}");
                summary.AppendLine(CultureInfo.InvariantCulture,$"Oluşturuldu : {DateTimeOffset.Now:O}");
                summary.AppendLine(CultureInfo.InvariantCulture,$"Makine      : {PerformanceProfile.Describe()}");
                // The Steam summary is optional; when it is given, it goes through Redact so user
                // folder names in library paths are masked.
                if(!string.IsNullOrWhiteSpace(steamSummary))
                {
                    summary.AppendLine();
                    summary.AppendLine("Steam kütüphanesi (yollar maskeli):");
                    summary.AppendLine(Redact(steamSummary));
                }
                System.IO.File.WriteAllText(System.IO.Path.Combine(staging,"ozet.txt"),summary.ToString(),Encoding.UTF8);

                // ZipFile.CreateFromDirectory fails if the target file already exists, so a bundle
                // from the same second is removed first.
                if(System.IO.File.Exists(bundle))
                    System.IO.File.Delete(bundle);
                System.IO.Compression.ZipFile.CreateFromDirectory(staging,bundle);
                return bundle;
            }
            finally
            {
                // Staging is deleted on success and on failure; an IOException here is ignored so
                // that it cannot replace the returned path or the original exception.
                try
                {
                    System.IO.Directory.Delete(staging,true);
                }
                catch(System.IO.IOException)
                {
                }
            }
        }
    }
}
