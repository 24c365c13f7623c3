using System.Globalization;
using System.Web;

namespace Zalredex.App.Windows;

// Özel URI şeması ayrıştırıcısı. Saf bir fonksiyon.
//
// Biçimler:
//   zalredex://ceviri/{slug}
//   zalredex://kur/{translationId}
//   zalredex://cevirimatik
//   zalredex://cevirimatik/{slug}
//       ?stringId=n  ilgili birim metnine gitmek için

public static class ProtocolParser
{
    public const string Scheme = "zalredex";

    // Uzun girdi ayrıştırıcıyı zorlamadan reddedilir.
    private const int MaxSegmentLength = 120;

    /// <summary>
    /// Every rejected input returns null instead of throwing, so callers need only a null check.
    /// </summary>
    public static ProtocolRequest? Parse(string? uriString)
    {
        if (string.IsNullOrWhiteSpace(uriString)) return null;
        // The cap is checked before any parsing, so oversized input costs only a length test.
        if (uriString.Length > 2048) return null;

        // Yol siteye aktarılır; traversal buraya sızmamalı.
        if (uriString.Contains("..", StringComparison.Ordinal)) return null;
        // This check runs on the raw string, before the segments are unescaped, so an encoded dot
        // cannot turn into ".." after Uri.UnescapeDataString.
        if (uriString.Contains("%2e", StringComparison.OrdinalIgnoreCase)) return null;

        if (!Uri.TryCreate(uriString, UriKind.Absolute, out Uri? uri)) return null;
        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;

        string host = uri.Host; // hedef alan adı (ceviri / kur / cevirimatik)
        string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                               .Select(Uri.UnescapeDataString)
                               .ToArray();

        // Host matching ignores case, and an unknown host yields null.
        return host.ToLowerInvariant() switch
        {
            "ceviri" => ParseTranslation(segments),
            "kur" => ParseInstall(segments),
            "cevirimatik" => ParseCevirimatik(segments, uri.Query),
            _ => null
        };
    }

    private static ProtocolRequest? ParseTranslation(string[] segments)
    {
        if (segments.Length != 1) return null;
        if (!IsSafeSegment(segments[0])) return null;

        return new ProtocolRequest
        {
            Action = ProtocolAction.OpenTranslation,
            Slug = segments[0]
        };
    }

    private static ProtocolRequest? ParseInstall(string[] segments)
    {
        // The id must be one segment of plain digits. NumberStyles.None refuses signs, spaces and
        // separators, and TryParse fails on values above int.MaxValue.
        if (segments.Length != 1) return null;
        // InvariantCulture bilerek: kültüre bağlı ayrıştırma devre dışı.
        if (!int.TryParse(segments[0], NumberStyles.None, CultureInfo.InvariantCulture, out int translationId)) return null;
        // Zero passes the parse but is not accepted as an id.
        if (translationId <= 0) return null;

        return new ProtocolRequest
        {
            Action = ProtocolAction.ConfirmInstall,
            TranslationId = translationId
        };
    }

    private static ProtocolRequest? ParseCevirimatik(string[] segments, string query)
    {
        // The game slug is optional, so zero or one segment is allowed.
        if (segments.Length > 1) return null;
        string? game = null;
        if (segments.Length == 1)
        {
            if (!IsSafeSegment(segments[0])) return null;
            game = segments[0];
        }

        // Bir string_id isteniyorsa geçerli bir doğru terim olmak zorunda; aksi hâlde
        // eşleşen satıra gidemez. Sessizce tabloya düşmek yanlış yeri açardı.
        int? stringId = null;
        if (!string.IsNullOrEmpty(query))
        {
            // ParseQueryString accepts the leading '?' that Uri.Query carries. A missing key gives
            // null, which leaves stringId unset.
            string? raw = HttpUtility.ParseQueryString(query)["stringId"];
            if (!string.IsNullOrEmpty(raw))
            {
                // A value that is present but malformed, such as "abc" or "-3", rejects the whole
                // link instead of only dropping the parameter.
                if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)) return null;
                if (parsed <= 0) return null;
                stringId = parsed;
            }
        }

        return new ProtocolRequest
        {
            Action = ProtocolAction.OpenCevirimatik,
            Game = game,
            StringId = stringId,
        };
    }

    /// <summary>
    /// Only ASCII letters, digits, '-' and '_' are accepted, up to MaxSegmentLength characters. Any
    /// '/', '.', '%', space or non-ASCII letter fails.
    /// </summary>
    internal static bool IsSafeSegment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.Length > MaxSegmentLength) return false;

        // Açık bir harf kümesi: harf, rakam, tire, alt çizgi.
        foreach (char ch in value)
        {
            if (!(char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_')) return false;
        }
        return true;
    }

    public static string ToSitePath(ProtocolRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // ConfirmInstall, and any other action, falls through to the site root "/".
        return request.Action switch
        {
            ProtocolAction.OpenTranslation => "/" + request.Slug,
            ProtocolAction.OpenCevirimatik => BuildCevirimatikPath(request),
            _ => "/"
        };
    }

    // Yol her zaman /cevirimatik; oyun ve string_id sorgu parametresi olarak eklenir.
    private static string BuildCevirimatikPath(ProtocolRequest request)
    {
        const string path = "/cevirimatik";
        var parameters = new List<string>();
        if (!string.IsNullOrEmpty(request.Game))
        {
            // Escaping keeps whatever Game holds as a single query value.
            parameters.Add("game=" + Uri.EscapeDataString(request.Game));
        }
        if (request.StringId is { } id)
        {
            parameters.Add("stringId=" + id.ToString(CultureInfo.InvariantCulture));
        }
        // For example, Game "abc" with StringId 42 gives "/cevirimatik?game=abc&stringId=42", and
        // with neither set the bare path is returned.
        if (parameters.Count <= 0) return path;
        return path + "?" + string.Join('&', parameters);
    }
}
