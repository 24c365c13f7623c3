using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using Zalredex.Core;

namespace Zalredex.App.Windows;

/// <summary>
/// Implicit values 0, 1 and 2, so reordering changes any stored or serialized number.
/// </summary>
public enum ProtocolAction
{
    /// <summary>Çeviri sayfasını göster.</summary>
    OpenTranslation,
    /// <summary>Kurulum onayı.</summary>
    ConfirmInstall,

    /// <summary>Çevirimatik sayfasını göster.</summary>
    OpenCevirimatik,
}

/// <summary>
/// Tek örnek: ikinci açılış isteğini adlandırılmış boru üzerinden JSON olarak çalışan örneğe verir.
/// null istek yalnızca pencereyi öne getirir.
/// </summary>
public static class ProtocolForwarder
{
    public static readonly string PipeName = "Zalredex.Protocol." + Environment.UserName;

    /// <summary>Çalışan örnek yoksa (bağlanılamadıysa) false.</summary>
    public static bool TrySend(ProtocolRequest? request, string pipeName, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            pipe.Connect(timeoutMs);
            JsonSerializer.Serialize(pipe, request);
            return true;
        }
        catch (TimeoutException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>İptal edilene dek gelen istekleri <paramref name="received"/>'e verir (havuz iş parçacığında).
    /// Yol parçaları ayrıştırıcının kuralından geçmeyen istek atılır.</summary>
    public static async Task ListenAsync(string pipeName, Action<ProtocolRequest?> received, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            ProtocolRequest? request;
            try
            {
                await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                request = await JsonSerializer.DeserializeAsync<ProtocolRequest?>(pipe, cancellationToken: ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                AppLog.Warn($"Yönlendirilen istek okunamadı: {ex.Message}");
                continue;
            }

            if (request is not null && !IsSafe(request)) continue;
            received(request);
        }
    }

    private static bool IsSafe(ProtocolRequest r)
        => (r.Slug is null || ProtocolParser.IsSafeSegment(r.Slug))
           && (r.Game is null || ProtocolParser.IsSafeSegment(r.Game))
           && (r.Action != ProtocolAction.ConfirmInstall || r.TranslationId > 0);
}
