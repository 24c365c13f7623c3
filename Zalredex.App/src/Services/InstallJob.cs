/*
 * Holds the observable state of one translation install for a bound view, with the job's identity
 * fixed at creation and setters that raise PropertyChanged only when a value changes. IsRunning,
 * CanCancel and CanRetry have no setters, so the setters they depend on raise their notices.
 * Completion and Cancellation give the code driving the job a task to await and a token to signal.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zalredex.Core.Models;

namespace Zalredex.App.Services;

public sealed class InstallJob : INotifyPropertyChanged
{
    private double _progress;
    private bool _isFinished;
    private bool _isFailed;
    private string _detail;
    private bool _isCancelled;
    private bool _isCancelling;

    public required TranslationSummary Translation { get; init; }
    public required int SteamAppId { get; init; }
    public required string GamePath { get; init; }
    public required string GameName { get; init; }
    public bool IsAutomatic { get; init; }

    private string _statusText = "Sırada";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public string Detail { get => _detail; set => Set(ref _detail, value); }

    private string _transferLabel = string.Empty;
    public string TransferLabel { get => _transferLabel; set => Set(ref _transferLabel, value); }

    /// <summary>
    /// Finishing affects all three derived flags, so each gets a notice, even when the value did
    /// not change.
    /// </summary>
    public bool IsFinished { get => _isFinished; set { Set(ref _isFinished, value); OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(CanCancel)); OnPropertyChanged(nameof(CanRetry)); } }
    public bool IsFailed { get => _isFailed; set { Set(ref _isFailed, value); OnPropertyChanged(nameof(CanRetry)); } }
    public bool IsCancelled { get => _isCancelled; set => Set(ref _isCancelled, value); }

    public bool IsCancelling { get => _isCancelling; set { Set(ref _isCancelling, value); OnPropertyChanged(nameof(CanCancel)); } }

    public bool IsRunning => !_isFinished;
    public bool CanCancel => IsRunning && !IsCancelling;
    /// <summary>
    /// A finished job with both flags false is a success, so CanRetry is false and no retry is
    /// offered.
    /// </summary>
    public bool CanRetry => IsFinished && (IsFailed || IsCancelled);

    /// <summary>
    /// Awaiters' continuations run asynchronously, not inline on the thread that completes the
    /// source.
    /// </summary>
    internal TaskCompletionSource<bool> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public CancellationTokenSource Cancellation { get; } = new();

    public event PropertyChangedEventHandler PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Comparison uses object.Equals, so assigning an equal value raises no notice.
        if (Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
