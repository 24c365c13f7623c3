using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Zalredex.App.Services;

namespace Zalredex.App.Views;

/// <summary>
/// İndirmeler ekranı: üstte çalışan iş, altında sırada bekleyenler, en altta
/// tamamlananlar. Ekran, iki kaynağın değiştiği her yerde kendini yeniden kuruyor:
/// <list type="bullet">
/// <item><see cref="InstallManager.Jobs"/> — iş eklenip çıkınca;</item>
/// <item><c>InstallJob.PropertyChanged</c> — durum değiştiğinde
/// (bitti, başarısız, iptal, durum metni).</item>
/// </list>
/// </summary>
public partial class DownloadsView : UserControl
{
    private readonly InstallManager _queue;

    // Gösterilen listelerin anlık görüntüsü.
    private readonly ObservableCollection<InstallJob> _active = [];
    private readonly ObservableCollection<InstallJob> _queued = [];
    private readonly ObservableCollection<InstallJob> _done = [];

    // PropertyChanged aboneliği kurulmuş işler — her işe yalnızca bir kez abone olunur.
    private readonly HashSet<InstallJob> _tracked = [];

    // "Temizle" ile tamamlanan listesinden düşürülen işler.
    private readonly HashSet<InstallJob> _cleared = [];

    public DownloadsView(InstallManager queue)
    {
        InitializeComponent();
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));

        ActiveList.ItemsSource = _active;
        QueuedList.ItemsSource = _queued;
        DoneList.ItemsSource = _done;

        Loaded += (_, _) =>
        {
            // Removing before adding keeps a single handler when Loaded fires more than once.
            _queue.Jobs.CollectionChanged -= OnJobsChanged;
            _queue.Jobs.CollectionChanged += OnJobsChanged;
            _queue.JobCompleted -= OnJobCompleted;
            _queue.JobCompleted += OnJobCompleted;
            Rebuild();
        };
        Unloaded += (_, _) =>
        {
            _queue.Jobs.CollectionChanged -= OnJobsChanged;
            _queue.JobCompleted -= OnJobCompleted;
            // The next Loaded's Rebuild subscribes to the jobs again.
            foreach (var job in _tracked) job.PropertyChanged -= OnJobPropertyChanged;
            _tracked.Clear();
        };
        // Fills the lists before the first Loaded so the screen is never shown empty by mistake.
        Rebuild();
    }

    private void OnJobsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Rebuild();
    }

    private void OnJobCompleted(object? sender, InstallJob job)
    {
        // Posted to the dispatcher for the same reason; the completion event may be raised off the
        // UI thread.
        Dispatcher.InvokeAsync(Rebuild);
    }

    /// <summary>
    /// Durumu değişen bir işin bildirimi; yalnızca listelerin ayrımını etkileyen
    /// özelliklerde ekran yeniden kuruluyor.
    /// </summary>
    private void OnJobPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // StatusText is included because the "Sırada" text decides whether a job is active or
        // waiting.
        if (e.PropertyName is "IsFinished" or "IsFailed" or "IsCancelled" or "StatusText")
        {
            // The notification may arrive off the UI thread, so the rebuild is posted to the
            // dispatcher.
            Dispatcher.InvokeAsync(Rebuild);
        }
    }

    private void Rebuild()
    {
        // Jobs that left the manager's list (a retry replaces its job) are no longer followed.
        foreach (var gone in _tracked.Where(j => !_queue.Jobs.Contains(j)).ToList())
        {
            gone.PropertyChanged -= OnJobPropertyChanged;
            _tracked.Remove(gone);
        }
        foreach (var job in _queue.Jobs)
        {
            // Add returns false for a job already tracked, so each job gets one handler however
            // often this runs.
            if (_tracked.Add(job))
            {
                job.PropertyChanged += OnJobPropertyChanged;
            }
        }

        // A job counts as active only while it runs and its status text is not exactly "Sırada";
        // the ordinal comparison means any other spelling or casing lands here.
        var active = new List<InstallJob>(_queue.Jobs.Where(j => j.IsRunning && !string.Equals(j.StatusText, "Sırada", StringComparison.Ordinal)));
        // Running jobs whose status is "Sırada" are shown as waiting, in reverse of their order in
        // Jobs.
        var queued = new List<InstallJob>(_queue.Jobs.Where(j => j.IsRunning && string.Equals(j.StatusText, "Sırada", StringComparison.Ordinal)).Reverse());
        var done = new List<InstallJob>(_queue.Jobs.Where(j => j.IsFinished && !_cleared.Contains(j)));

        // Birden fazla çalışan iş varsa üstte yalnızca ilki kalıyor, diğerleri
        // sıradakilerin başına ekleniyor.
        if (active.Count > 1)
        {
            // With three running jobs A, B, C, A stays on top and B, C go ahead of the waiting
            // jobs.
            queued.InsertRange(0, active.Skip(1));
            active = [active[0]];
        }

        Sync(_active, active);
        Sync(_queued, queued);
        Sync(_done, done);

        QueuedBlock.Visibility = _queued.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        DoneBlock.Visibility = _done.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Boş durum: hiçbir listede iş yoksa gösteriliyor.
        EmptyPanel.Visibility = (_active.Count + _queued.Count + _done.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

        QueuedTitle.Text = $"SIRADA · {_queued.Count}";
        DoneTitle.Text = $"TAMAMLANAN · {_done.Count}";
    }

    private static void Sync(ObservableCollection<InstallJob> target, IReadOnlyList<InstallJob> source)
    {
        // An unchanged list is left alone, so its items are not recreated on every notification.
        if (target.SequenceEqual(source))
        {
            return;
        }

        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: InstallJob job })
        {
            InstallManager.Cancel(job);
        }
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: InstallJob job })
        {
            _queue.Retry(job);
        }
    }

    private void ClearDone_Click(object sender, RoutedEventArgs e)
    {
        // _done is only read here; it changes in the Rebuild after the loop, so enumeration is not
        // disturbed.
        foreach (var job in _done)
        {
            _cleared.Add(job);
        }
        Rebuild();
    }
}
