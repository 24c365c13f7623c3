using System.Diagnostics;
using Zalredex.Core;
using Zalredex.Core.Models;

namespace Zalredex.Tests;

/// <summary>
/// Runs the stand-in API server (stubs/ApiServer, built with the tests) as a child process on a free
/// 127.0.0.1 port, once for the tests of the "api" collection; killed on dispose, and it stops by
/// itself when this process ends without disposing (its stdin pipe closes). Use it with
/// <c>[Collection("api")]</c> and a constructor parameter of this type.
/// </summary>
public sealed class ApiServerFixture : IDisposable
{
    private readonly Process _server;

    public ApiServerFixture()
    {
        // bin/<Configuration>/<tfm>/ of the tests; the server is built in the same configuration.
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
        var dll = Path.Combine(RepoPaths.Root, "stubs", "ApiServer", "bin", configuration!, "net10.0", "ApiServer.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "0", "--exit-with-stdin" },
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        })!;
        // The server prints "ApiServer: <address>" once it listens; the rest of its output is drained.
        var address = new TaskCompletionSource<string?>();
        _ = Task.Run(() =>
        {
            while (_server.StandardOutput.ReadLine() is { } line)
                if (line.StartsWith("ApiServer: ", StringComparison.Ordinal)) address.TrySetResult(line["ApiServer: ".Length..]);
            address.TrySetResult(null);
        });
        if (!address.Task.Wait(TimeSpan.FromSeconds(60)) || address.Task.Result is null)
        {
            Dispose();
            throw new InvalidOperationException("ApiServer başlamadı: " + dll);
        }
        BaseAddress = new Uri(address.Task.Result);
        Http = new HttpClient { BaseAddress = BaseAddress };
    }

    public Uri BaseAddress { get; }

    /// <summary>Plain HTTP to the server, for its /cihaz form and /stub endpoints.</summary>
    public HttpClient Http { get; }

    /// <summary>Approves or denies a pairing on the /cihaz page, as the user would.</summary>
    public async Task DecideAsync(PairingStart pairing, bool approve)
    {
        using var form = new FormUrlEncodedContent([new("userCode", pairing.UserCode), new("action", approve ? "approve" : "deny")]);
        (await Http.PostAsync("cihaz", form)).EnsureSuccessStatusCode();
    }

    /// <summary>A client signed in as the seeded user by an approved pairing.</summary>
    public async Task<ApiClient> SignInAsync()
    {
        var api = new ApiClient(BaseAddress);
        var pairing = await api.StartPairingAsync();
        await DecideAsync(pairing, approve: true);
        await api.ClaimPairingAsync(pairing);
        return api;
    }

    public void Dispose()
    {
        Http?.Dispose();
        if (!_server.HasExited) _server.Kill(entireProcessTree: true);
        _server.Dispose();
    }
}

[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiServerFixture>;
