using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zalredex.App.Services;
using Zalredex.App.Theme;

namespace Zalredex.App.Views;

/// <summary>
/// The news center: the full announcement list, newest first.
/// </summary>
public partial class NewsView : UserControl, IRefreshableView
{
    private readonly EventHandler<string> _onLinkClicked;

    // Governs whether a re-shown page is fetched again.
    private readonly Freshness _fresh = new(TimeSpan.FromMinutes(2));
    private bool _loadedOnce;

    /// <summary>Fires when a link in an announcement is clicked.</summary>
    public event EventHandler<string>? LinkRequested;

    public NewsView()
    {
        InitializeComponent();
        // Kept in a field so the same delegate instance can be removed later; a fresh lambda would
        // never match.
        _onLinkClicked = (_, url) => LinkRequested?.Invoke(this, url);
        State.ActionInvoked += async (_, _) => await LoadAsync().ConfigureAwait(true);
        Loaded += async (_, _) =>
        {
            // Loaded fires each time the page re-enters the tree, so removing first keeps exactly
            // one subscription on the static event.
            RichTextView.LinkClicked -= _onLinkClicked;
            RichTextView.LinkClicked += _onLinkClicked;
            if (_loadedOnce)
            {
                // A reopen only fetches again when a refresh is due.
                if (_fresh.IsDue()) await _fresh.RunAsync(RefreshQuietlyAsync).ConfigureAwait(true);
            }
            else
            {
                _loadedOnce = true;
                await LoadAsync().ConfigureAwait(true);
            }
        };
        // RichTextView.LinkClicked is static: drop the handler when this page
        // leaves the tree so it doesn't keep a stale one.
        Unloaded += (_, _) => RichTextView.LinkClicked -= _onLinkClicked;
    }

    public LiveArea Areas => LiveArea.News;

    public void MarkStale() => _fresh.MarkStale();

    // Newest first.
    private static Core.Models.Announcement[] Ordered(Core.Models.AnnouncementsResponse response) =>
        response.Announcements.OrderByDescending(a => a.CreatedAt ?? DateTimeOffset.MinValue).ToArray();

    private async Task LoadAsync()
    {
        // The state panel shares this grid row, so the list is hidden while loading.
        ListScroll.Visibility = Visibility.Collapsed;
        State.ShowLoading();
        try
        {
            var items = Ordered(await App.Api.GetAnnouncementsAsync().ConfigureAwait(true));
            // Marked only after a successful fetch; a failed one leaves the freshness state as it
            // was.
            _fresh.MarkLoaded();
            if (items.Length == 0)
                State.ShowEmpty("Henüz duyuru yok", "Yeni bir duyuru yayınlandığında burada görünecek.",
                    "IconBell");
            else
            {
                NewsList.ItemsSource = items;
                State.Hide();
                ListScroll.Visibility = Visibility.Visible;
            }
        }
        catch (Zalredex.Core.ApiException ex) { State.ShowError(ex); }
    }

    /// <summary>
    /// Silent refresh: keeps the current list and scroll position, and only
    /// re-renders when something actually changed.
    /// </summary>
    public async Task RefreshQuietlyAsync()
    {
        // The first open is still in flight: its own LoadAsync will fetch, and firing a
        // second request this early would overlap it for nothing.
        if (!_loadedOnce) return;
        Core.Models.Announcement[] items;
        try { items = Ordered(await App.Api.GetAnnouncementsAsync().ConfigureAwait(true)); }
        catch (Zalredex.Core.ApiException) { return; }   // keep what's showing
        _fresh.MarkLoaded();
        // Before any successful load, or after the empty state cleared it, this is an empty array,
        // so nothing is highlighted.
        var current = NewsList.ItemsSource as Core.Models.Announcement[] ?? [];
        // An unchanged list is skipped only while it is on screen; after an empty or error state
        // the same items still need showing.
        if (ListScroll.Visibility == Visibility.Visible && items.SequenceEqual(current)) return;

        if (items.Length == 0)
        {
            NewsList.ItemsSource = null;
            ListScroll.Visibility = Visibility.Collapsed;
            State.ShowEmpty("Henüz duyuru yok", "Yeni bir duyuru yayınlandığında burada görünecek.", "IconBell");
            return;
        }
        // Built from the list being replaced, before ItemsSource changes, so ids absent here mark
        // new broadcasts.
        var known = current.Select(a => a.Id).ToHashSet();
        // Read before the swap; replacing ItemsSource can reset the scroll position.
        var offset = ListScroll.VerticalOffset;
        NewsList.ItemsSource = items;   // newest first: anything unknown is a new broadcast
        State.Hide();
        ListScroll.Visibility = Visibility.Visible;
        // Restore position and pulse what's new once the replaced list has
        // laid itself out.
        await Dispatcher.InvokeAsync(() =>
        {
            ListScroll.ScrollToVerticalOffset(offset);
            if (known.Count == 0) return;   // the first run has nothing "known" to be new
            foreach (var a in items.Where(a => !known.Contains(a.Id)))
                if (NewsList.ItemContainerGenerator.ContainerFromItem(a) is FrameworkElement c
                    && VisualTreeHelper.GetChildrenCount(c) > 0
                    && VisualTreeHelper.GetChild(c, 0) is Border card)
                    Highlight(card);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Opens the center on one announcement, scrolls to it and flashes it.
    /// </summary>
    public async Task ShowAnnouncementAsync(int? announcementId)
    {
        // Set first so a later Loaded does not run a second full load, and quiet refreshes are no
        // longer skipped.
        _loadedOnce = true;
        await LoadAsync().ConfigureAwait(true);
        if (announcementId is not { } id) return;
        if (NewsList.ItemsSource is not Core.Models.Announcement[] items) return;
        var item = items.FirstOrDefault(a => a.Id == id);
        if (item is null) return;
        await Dispatcher.InvokeAsync(() =>
        {
            if (NewsList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
                return;
            // Measured position, not a pre-computed index: the list has rows of different
            // natural height, so index * constant lands somewhere wrong.
            var y = container.TransformToAncestor(ListScroll).Transform(new Point(0, 0)).Y
                    + ListScroll.VerticalOffset;
            // Leaves 8 pixels above the card, clamped at the top. Card 120 down the viewport at
            // offset 300 gives y 420 and a scroll to 412.
            ListScroll.ScrollToVerticalOffset(Math.Max(0, y - 8));
            if (VisualTreeHelper.GetChildrenCount(container) > 0
                && VisualTreeHelper.GetChild(container, 0) is Border card)
                Highlight(card);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // Marks the card with the primary red border, then restores its own
    // border brush after 2.5 seconds.
    private static void Highlight(Border card)
    {
        card.BorderBrush = (Brush)card.FindResource("PrimaryRedBrush");
        var timer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(2.5) };
        timer.Tick += (_, _) =>
        {
            // Stopped on the first tick so the border is restored only once.
            timer.Stop();
            card.ClearValue(Border.BorderBrushProperty);
        };
        timer.Start();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) =>
        await LoadAsync().ConfigureAwait(true);

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Core.Models.Announcement { Link: { } l } && !string.IsNullOrWhiteSpace(l))
            LinkRequested?.Invoke(this, l);
    }
}
