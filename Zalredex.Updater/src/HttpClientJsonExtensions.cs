using System.Net.Http;
using System.Text.Json;

namespace Zalredex.Updater;

/// <summary>
/// JSON yanıtını özellik adlarında büyük/küçük harf ayırmadan okur; başarısız durum kodunda
/// ya da geçersiz JSON'da varsayılan değeri döndürür.
/// </summary>
internal static class HttpClientJsonExtensions
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Non-success status and malformed JSON both return default, which callers see as null;
    /// network errors and cancellation still throw.
    /// </summary>
    public static async Task<T?> GetFromJsonSafeAsync<T>(this HttpClient http, string url, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
        // The body of an error response is never read.
        if (!response.IsSuccessStatusCode) return default;

        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return await JsonSerializer.DeserializeAsync<T>(stream, Options, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
