/*
 * Tests ProtocolForwarder, which hands the request of a second start to the instance already
 * running over a named pipe. Forward listens on a fresh pipe and sends each request followed by
 * null. It reads what the listener received until that null arrives, then stops the listener. A
 * send to a pipe nobody listens on must report failure so that the second start goes on by itself.
 */
using System.Threading.Channels;
using Zalredex.App.Windows;

namespace Zalredex.Tests.App;

/// <summary>İkinci açılışın zalredex:// isteğini çalışan örneğe vermesi (adlandırılmış boru, JSON).</summary>
public class StartForwardingTests
{
    static async Task<List<ProtocolRequest?>> Forward(params ProtocolRequest?[] requests)
    {
        // A random pipe name per call, so tests never reach each other or a running copy of the
        // app.
        var pipe = "zalredex-test-" + Guid.NewGuid().ToString("N");
        var received = Channel.CreateUnbounded<ProtocolRequest?>();
        // Bounds both the listener and the reads to 20 s if a message is lost.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var listening = ProtocolForwarder.ListenAsync(pipe, r => received.Writer.TryWrite(r), cts.Token);

        foreach (var request in requests) Assert.True(ProtocolForwarder.TrySend(request, pipe, 5000));
        // Son istek güvenli bir bitiş işaretidir: ondan öncekiler de okunmuş olur.
        Assert.True(ProtocolForwarder.TrySend(null, pipe, 5000));
        var list = new List<ProtocolRequest?>();
        while (list.Count == 0 || list[^1] is not null) list.Add(await received.Reader.ReadAsync(cts.Token));
        // Cancelling ends the listener; awaiting it lets any exception from listening fail the
        // test.
        cts.Cancel();
        await listening;
        return list;
    }

    [Fact]
    public async Task RequestOfASecondStartReachesTheRunningInstance()
    {
        var request = ProtocolParser.Parse("zalredex://kur/42")!;
        var received = await Forward(request);
        Assert.Equal([request, null], received);
    }

    [Fact]
    public void WithoutARunningInstanceTheStartGoesOn()
        => Assert.False(ProtocolForwarder.TrySend(null, "zalredex-test-" + Guid.NewGuid().ToString("N"), 200));
}
