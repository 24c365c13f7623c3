/*
 * Appends timestamped lines to one log file per local day and folds quick repeats into a count.
 * Write holds a lock and drops an entry identical to the last written one while it is still inside
 * the repeat window. Otherwise it builds a block, an optional repeat-count line plus the new line,
 * and hands it to Append. Append picks the day's file, tracks its size and, once the daily limit
 * is reached, writes a single warning and then nothing more for that file. IO and access errors
 * are swallowed inside the lock.
 */
namespace Zalredex.App
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>Tek süreç içinde tüm günlük yazımını birleştirir; kısa sürede tekrarlanan satırları sayar ve günlük boyut sınırını uygular.</summary>
    internal sealed class LogWriter
    {
        private readonly Func<string> _directory;
        private readonly long _dailyLimitBytes;
        private readonly TimeSpan _repeatWindow;
        /// <summary>
        /// Injectable clock, defaulting to local time; it decides both the timestamp and which
        /// day's file is used.
        /// </summary>
        private readonly Func<DateTimeOffset> _now;
        private readonly object _gate=new();

        private string? _lastEntry;
        /// <summary>
        /// Time of the last line actually written; repeats do not move it. With a one-minute
        /// window, the same line at 0 s, 30 s and 50 s is written once and counted twice; at 70 s
        /// it is written again, preceded by a count line of 2.
        /// </summary>
        private DateTimeOffset _lastWrittenAt;
        private int _repeats;

        private string? _file;
        /// <summary>
        /// Bytes in the current file, seeded from its length on disk when the file changes, so a
        /// restart continues the day's count.
        /// </summary>
        private long _bytes;
        /// <summary>
        /// Set once the limit warning has been written for the current file, so that warning
        /// appears only once per file.
        /// </summary>
        private bool _limitNoted;

        public LogWriter(Func<string> directory,long dailyLimitBytes,TimeSpan repeatWindow,Func<DateTimeOffset>? now=null)
        {
            this._directory=directory;
            this._dailyLimitBytes=dailyLimitBytes;
            this._repeatWindow=repeatWindow;
            this._now=now??(() => DateTimeOffset.Now);
        }

        public void Write(string level,string message)
        {
            lock(this._gate)
            {
                try
                {
                    DateTimeOffset now=this._now();
                    string entry="["+level+"] "+message;
                    if(string.Equals(entry,this._lastEntry,StringComparison.Ordinal)
                        && now-this._lastWrittenAt<this._repeatWindow)
                    {
                        // Bekleyen sayı, sonraki farklı satırın önüne iner; pencere hiçbir şeyi gizlemez.
                        this._repeats++;
                        return;
                    }

                    var block=new StringBuilder();
                    // Bekleyen tekrar sayısı, yeni satırdan önce tek bir bilgi satırı olarak yazılır.
                    if(this._repeats>0)
                        block.Append(Stamp(now)).Append(CultureInfo.InvariantCulture,$" [BILGI] Önceki satır {this._repeats} kez daha tekrarlandı.\n");
                    block.Append(Stamp(now)).Append(' ').Append(entry).Append('\n');
                    this._lastEntry=entry;
                    this._lastWrittenAt=now;
                    this._repeats=0;
                    this.Append(now,block.ToString());
                }
                catch(IOException)
                {
                }
                catch(UnauthorizedAccessException)
                {
                }
            }
        }

        private void Append(DateTimeOffset now,string text)
        {
            string directory=this._directory();
            // The name follows the date of now, so the first line after midnight opens a new file.
            string path=Path.Combine(directory,FormattableString.Invariant($"zalredex-{now:yyyy-MM-dd}.log"));
            // Case-insensitive to match Windows paths; a new day or a changed folder resets the
            // byte count and the limit flag.
            if(!string.Equals(path,this._file,StringComparison.OrdinalIgnoreCase))
            {
                this._file=path;
                this._bytes=File.Exists(path) ? new FileInfo(path).Length : 0;
                this._limitNoted=false;
            }

            // The limit is checked before writing, so the last line let through can push the file
            // past it; the next call writes the warning instead of its own text, and every later
            // call returns.
            if(this._bytes>=this._dailyLimitBytes)
            {
                if(this._limitNoted) return;
                this._limitNoted=true;
                text=Stamp(now)+string.Create(CultureInfo.InvariantCulture,
                    $" [UYARI] Günlük sınırı ({this._dailyLimitBytes/(1024*1024)} MB) doldu; bugünün kalan satırları yazılmıyor.\n");
            }

            File.AppendAllText(path,text,Encoding.UTF8);
            // Counts the UTF-8 bytes of the text, matching the encoding used for the write.
            this._bytes+=Encoding.UTF8.GetByteCount(text);
        }

        private static string Stamp(DateTimeOffset now) => now.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture);
    }
}
