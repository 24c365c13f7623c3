/*
 * Hands out Scope values that each own a fresh CancellationTokenSource, and every Begin cancels
 * the previous source so only the newest operation keeps a live token. The _gate lock guards
 * _current and _disposed. Finish runs when a Scope is disposed: it clears _current only if it
 * still points at that scope's source, then disposes the source. After Dispose, Begin returns
 * scopes that are already cancelled.
 */
namespace Zalredex.App.Services;

/// <summary>
/// Yeniden başlatılabilir asenkron işlem: <see cref="Begin"/> her çağrıldığında
/// bir önceki işlemi iptal eder, böylece eski sonuç aşağı akışa ulaşmaz.
/// </summary>
public sealed class RestartableOperation : IDisposable
{
    private readonly Lock _gate = new();
    private CancellationTokenSource? _current;
    private bool _disposed;

    /// <summary>Yeni bir işlem başlatır; bir önceki iptal edilir.</summary>
    public Scope Begin()
    {
        var cts = new CancellationTokenSource();
        CancellationTokenSource? previous;
        using (_gate.EnterScope())
        {
            // After disposal the new source is cancelled immediately and not stored, yet the
            // caller still gets a scope it can dispose.
            if (_disposed)
            {
                cts.Cancel();
                return new Scope(this, cts);
            }

            previous = Interlocked.Exchange(ref _current, cts);
        }

        // Cancelled outside the lock because Cancel runs registered callbacks synchronously, and
        // they would otherwise run while _gate is held.
        CancelQuietly(previous);
        return new Scope(this, cts);
    }

    public void CancelCurrent()
    {
        using (_gate.EnterScope()) CancelQuietly(_current);
    }

    public void Dispose()
    {
        CancellationTokenSource? last;
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            last = _current;
        }

        CancelQuietly(last);
    }

    private static void CancelQuietly(CancellationTokenSource? cts)
    {
        if (cts is null) return;
        // Finish may already have disposed this source, and the resulting exception is ignored.
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void Finish(CancellationTokenSource cts)
    {
        using (_gate.EnterScope())
        {
            // A later Begin may have replaced _current, so only the matching source is cleared and
            // the newer one stays cancellable.
            if (ReferenceEquals(_current, cts)) _current = null;
        }

        cts.Dispose();
    }

    public readonly struct Scope : IDisposable, IEquatable<Scope>
    {
        /// <summary>
        /// Nullable because a default Scope has no owner, and disposing one does nothing.
        /// </summary>
        private readonly RestartableOperation? _owner;
        private readonly CancellationTokenSource _cts;

        internal Scope(RestartableOperation owner, CancellationTokenSource cts)
        {
            _owner = owner;
            _cts = cts;
            Token = cts.Token;
        }

        public CancellationToken Token { get; }

        /// <summary>İşlemi belirtilen süre sonunda iptal eder.</summary>
        public void CancelAfter(TimeSpan delay)
        {
            try { _cts.CancelAfter(delay); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            _owner?.Finish(_cts);
        }

        /// <summary>
        /// Equality is by source identity, so copies of the same scope compare equal.
        /// </summary>
        public bool Equals(Scope other) => ReferenceEquals(_cts, other._cts);
        public override bool Equals(object? obj) => obj is Scope s && Equals(s);
        public override int GetHashCode() => _cts?.GetHashCode() ?? 0;
        public static bool operator ==(Scope left, Scope right) => left.Equals(right);
        public static bool operator !=(Scope left, Scope right) => !left.Equals(right);
    }
}
