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
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);
            JsonSerializer.Serialize(pipe, request);
            return true;
        }
        catch (TimeoutException) { return false; }
        catch (IOException) { return false; }
        // Boru başka bir kullanıcınınsa istek verilmez.
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>İptal edilene dek gelen istekleri <paramref name="received"/>'e verir (havuz iş parçacığında).</summary>
    public static async Task ListenAsync(string pipeName, Action<ProtocolRequest?> received, CancellationToken ct)
    {
        var next = Open(pipeName);
        try
        {
            while (true)
            {
                var pipe = next;
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // Sıradaki örnek hemen açılır; arka arkaya gelen istek kapanmakta olan boruya düşmez.
                next = Open(pipeName);
                ProtocolRequest? request;
                await using (pipe)
                {
                    try { request = await JsonSerializer.DeserializeAsync<ProtocolRequest?>(pipe, cancellationToken: ct).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is JsonException or IOException)
                    {
                        AppLog.Warn($"Yönlendirilen istek okunamadı: {ex.Message}");
                        continue;
                    }
                }
                received(request);
            }
        }
        catch (OperationCanceledException) { }
        finally { await next.DisposeAsync().ConfigureAwait(false); }
    }

    private static NamedPipeServerStream Open(string pipeName)
        => new(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
}
