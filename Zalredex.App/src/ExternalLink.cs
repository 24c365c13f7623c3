namespace Zalredex.App
{
    using System;
    using System.Diagnostics;

    /// <summary>Dış bağlantıları kullanıcının varsayılan tarayıcısında açar.
    /// </summary>
    internal static class ExternalLink
    {
        public static bool IsOwnSite(Uri link,Uri siteBase)
        {
            ArgumentNullException.ThrowIfNull(link);
            ArgumentNullException.ThrowIfNull(siteBase);
            return string.Equals(Bare(link.Host),Bare(siteBase.Host),StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Kullanıcı bilgisi taşıyan bağlantılar açılmaz: "https://site.example@sahte.example/" bir siteyi gösterirken
        /// başka bir sunucuya gider. Yalnızca http ve https kabul edilir; bağlantı en çok 2048 karakter olabilir.
        /// </summary>
        public static bool IsSafeWebLink(Uri link)
            => link.IsAbsoluteUri
                && (link.Scheme==Uri.UriSchemeHttps || link.Scheme==Uri.UriSchemeHttp)
                && link.UserInfo.Length==0
                && link.OriginalString.Length<=2048;

        public static void Open(Uri link)
        {
            if(!IsSafeWebLink(link)) return;
            try
            {
                // Shell execution hands the link to the default handler; the returned process may
                // be null and is disposed without being used.
                using var process=Process.Start(new ProcessStartInfo(link.AbsoluteUri){UseShellExecute=true});
            }
            catch(Exception ex) when(ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                AppLog.Warn("Bağlantı açılamadı: "+ex.Message);
            }
        }

        private static string Bare(string host) => host.StartsWith("www.",StringComparison.OrdinalIgnoreCase)?host[4..]:host;
    }
}
