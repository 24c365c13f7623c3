namespace Zalredex.App
{
    using System;
    using System.Collections.Generic;

    /// <summary>Aynı kökten tekrarlanan yakalanmamış kesintiler için neyin günlüğe yazılacağına ve pencerenin açılıp açılmayacağına karar verir.</summary>
    internal sealed class CrashThrottle
    {
        /// <summary>Her farklı kesinti ilk üç kez tam yazılır.</summary>
        public const int FullLogLimit=3;

        /// <summary>Aynı kesinti için iki pencere arasında geçmesi gereken en kısa süre.</summary>
        public static readonly TimeSpan DialogQuiet=TimeSpan.FromMinutes(10);

        private readonly object _gate=new();
        private readonly Dictionary<string,Entry> _seen=new(StringComparer.Ordinal);

        /// <summary>Kesintinin imzası: gerçek türü ve mesajı.</summary>
        public static string Signature(Exception ex)
        {
            // The innermost exception decides the key, so differently wrapped copies of one
            // failure share an entry. Messages that vary, such as ones holding paths, make
            // separate entries.
            Exception actual=ex.GetBaseException();
            return actual.GetType().FullName+": "+actual.Message;
        }

        public Decision Record(Exception ex,DateTime now)
        {
            string key=Signature(ex);
            lock(this._gate)
            {
                if(!this._seen.TryGetValue(key,out var entry))
                {
                    entry=new Entry();
                    this._seen[key]=entry;
                }

                long count=++entry.Count;
                // Counts 4 to 9, and any count off the milestones, produce neither a full entry
                // nor a summary.
                bool log=count<=FullLogLimit;

                // Tam kayıttan sonra yalnızca 10, 100, 1000... tekrarda bir özet satırı istenir.
                bool repeat=!log && IsMilestone(count);
                // A new signature always shows the dialog. After that it shows at most once per
                // signature every ten minutes, timed from the last dialog shown.
                bool show=entry.LastDialog is not {} last || now-last>=DialogQuiet;
                if(show)
                    entry.LastDialog=now;

                return new Decision(log,repeat,count,show);
            }
        }

        private static bool IsMilestone(long count)
        {
            for(long m=10;m<=count;m*=10)
                if(m==count)
                    return true;
            return false;
        }

        private sealed class Entry
        {
            public long Count;
            public DateTime? LastDialog;
        }

        /// <param name="Log"><see langword="true"/>ise tüm ayrıntı yazılır.</param>
        /// <param name="Repeat">Tam kayıt sınırı aşıldıktan sonra tekrar sayısını bildiren özet satırı yazılır.</param>
        public readonly record struct Decision(bool Log,bool Repeat,long Count,bool ShowDialog);
    }
}
