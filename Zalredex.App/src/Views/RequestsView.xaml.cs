/*
 * Lists translation requests fetched page by page from App.Api and appends each page to an
 * observable collection bound to RequestList as the user scrolls near the bottom. A full reload
 * bumps a generation counter. LoadPageAsync compares against that counter to drop responses from
 * calls started earlier, and uses _isLoading to keep page loads from overlapping. A Freshness
 * tracker with a three-minute window decides when reopening the tab runs a quiet refresh, which
 * patches the first page in place instead of clearing the list. Voting and submitting share the
 * _busy flag, and a successful submission reloads from page one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zalredex.App.Services;
using Zalredex.App.Theme;
using Zalredex.Core;
using Zalredex.Core.Models;

namespace Zalredex.App.Views;

/// <summary>Açık çeviri isteklerini seçilen sıralamayla listeler; ↑ düğmesiyle oy verilir ya da geri alınır, "İstek Ekle" formuyla
/// yeni istek gönderilir. Liste sayfa sayfa, aşağı kaydırdıkça yüklenir. İsteği açanın adına tıklanınca profili istenir.</summary>
public partial class RequestsView : UserControl, IRefreshableView
{
    private readonly InlineNotice _notice;
    private readonly System.Collections.ObjectModel.ObservableCollection<RequestItem> _rows = new();
    /// <summary>
    /// Initial sort key sent to GetRequestsAsync; Sort_Changed replaces it with the selected item's
    /// Tag.
    /// </summary>
    private string _sort = "votes";
    /// <summary>
    /// _page is the last page asked for and _pages the count the server reported; scroll loading
    /// stops once _page reaches _pages.
    /// </summary>
    private int _page = 1;
    private int _pages = 1;
    private bool _isLoading;
    private bool _busy;
    private bool _loadedOnce;
    private readonly Freshness _fresh = new(TimeSpan.FromMinutes(3));
    /// <summary>
    /// When non-null, NewRequest_Click shows this text instead of opening the form.
    /// </summary>
    private string? _createBlockReason;

    /// <summary>İsteği açan kullanıcının adına tıklanınca — profil görünümünü açmak için.</summary>
    public event EventHandler<string>? UserProfileRequested;
    /// <summary>Yeniden yüklemeden önce başlamış sayfa isteklerinin yanıtlarını ayıklamak için.</summary>
    private int _generation;

    public RequestsView()
    {
        InitializeComponent();
        _notice = new InlineNotice(Notice, NoticeText);
        RequestList.ItemsSource = _rows;
        // Any action raised from the state panel, such as the retry button that ShowError sets up,
        // runs a full reload.
        State.ActionInvoked += async (_, _) => await ReloadAsync().ConfigureAwait(false);
        Loaded += async (_, _) =>
        {
            // Sekme yeniden açıldığında liste 3 dk'dan eskiyse sessizce yenilenir.
            if (_loadedOnce)
            {
                if (_fresh.IsDue()) await _fresh.RunAsync(RefreshQuietlyAsync).ConfigureAwait(true);
                return;
            }
            _loadedOnce = true;
            // Freshness is marked before the first load, so the three-minute window counts from
            // the first appearance.
            _fresh.MarkLoaded();
            await ReloadAsync().ConfigureAwait(false);
        };
    }

    public LiveArea Areas => LiveArea.Requests;
    public void MarkStale() => _fresh.MarkStale();

    /// <summary>Sessiz yenileme: ilk sayfayı yeniden çeker, mevcut satırları yerinde günceller ve ilk sayfada
    /// yeniden yer alan sonraki satırları düşürür.</summary>
    public async Task RefreshQuietlyAsync()
    {
        // A quiet refresh only patches an existing list; with no rows, or with a page load in
        // flight, it does nothing.
        if (!_loadedOnce || _isLoading || _rows.Count == 0) return;
        RequestsResponse response;
        try { response = await App.Api.GetRequestsAsync(_sort, 1).ConfigureAwait(true); }
        catch (ApiException) { return; /* sessiz: bir sonraki yenilemede yeniden dener */ }
        // Rechecked after the await because a reload may have started meanwhile; locked responses
        // are left to LoadPageAsync, which owns the lock panel.
        if (_isLoading || response.Locked) return;
        _fresh.MarkLoaded();
        var incoming = response.Requests;
        var incomingIds = incoming.Select(r => r.Id).ToHashSet();
        // Walks backward so RemoveAt keeps the remaining indexes valid. With 5 rows held and 3
        // incoming, it checks rows 4 and 3 and drops any whose id now sits in the first page,
        // which prevents duplicates after items shift up.
        for (var i = _rows.Count - 1; i >= incoming.Length; i--)
            if (incomingIds.Contains(_rows[i].Id)) _rows.RemoveAt(i);
        for (var i = 0; i < incoming.Length; i++)
        {
            // Rows are replaced only when the record differs by value, so unchanged rows keep
            // their containers.
            if (i < _rows.Count) { if (!Equals(_rows[i], incoming[i])) _rows[i] = incoming[i]; }
            else _rows.Add(incoming[i]);
        }
        // Never lowers the page count, so further scrolling is not cut off for pages already
        // reached.
        _pages = Math.Max(_pages, response.Pages);
    }

    private async Task ReloadAsync()
    {
        _page = 1;
        _pages = 1;
        _rows.Clear();
        // Bumped before _isLoading is cleared. An older call still in flight then sees a
        // mismatched generation and leaves both the rows and the flag alone.
        _generation++;
        _isLoading = false;
        await LoadPageAsync(first: true).ConfigureAwait(false);
    }

    private async Task LoadPageAsync(bool first)
    {
        if (_isLoading) return;
        _isLoading = true;
        // Captured so every later step can tell whether a reload has happened during the await.
        var generation = _generation;
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (first) { ListScroll.Visibility = Visibility.Collapsed; State.ShowLoading(); }
                else { LoadingMore.Visibility = Visibility.Visible; Motion.StartSpin(MoreSpinner); }
            });
            // Resumes on the UI thread because the controls below are touched directly.
            var response = await App.Api.GetRequestsAsync(_sort, _page).ConfigureAwait(true);
            if (generation != _generation) return;
            _pages = response.Pages;
            _createBlockReason = response.CreateBlockReason;
            // A blocked user still sees a clickable, dimmed button; clicking it shows
            // _createBlockReason.
            NewRequestButton.Opacity = response.CanCreate ? 1 : 0.55;
            LockRequirements.ItemsSource = response.Requirements;
            LockPanel.Visibility = response.Locked ? Visibility.Visible : Visibility.Collapsed;
            NewRequestButton.Visibility = response.Locked ? Visibility.Collapsed : Visibility.Visible;
            SortBox.Visibility = response.Locked ? Visibility.Collapsed : Visibility.Visible;
            // A locked list shows only the lock panel with its requirements; the list, state panel
            // and form are all hidden.
            if (response.Locked)
            {
                NewRequestPanel.Visibility = Visibility.Collapsed;
                ListScroll.Visibility = Visibility.Collapsed;
                State.Visibility = Visibility.Collapsed;
                return;
            }
            foreach (var row in response.Requests) _rows.Add(row);
            LoadingMore.Visibility = Visibility.Collapsed;
            Motion.StopSpin(MoreSpinner);
            // Rows are still empty after appending only when the first page came back empty.
            if (_rows.Count == 0)
            {
                ListScroll.Visibility = Visibility.Collapsed;
                State.ShowEmpty("Bekleyen istek yok", body: "İlk çeviri isteğini siz oluşturabilirsiniz.", glyphKey: "IconClipboardList");
            }
            else
            {
                State.Hide();
                ListScroll.Visibility = Visibility.Visible;
            }
        }
        catch (ApiException ex)
        {
            // The failed page is asked for again at the next scroll.
            if (!first && generation == _generation) _page--;
            LoadingMore.Visibility = Visibility.Collapsed;
            Motion.StopSpin(MoreSpinner);
            // With nothing listed, the full error state with retry replaces the list; otherwise
            // the loaded rows stay and a persistent notice appears.
            if (_rows.Count == 0)
            {
                ListScroll.Visibility = Visibility.Collapsed;
                State.ShowError(ex, "Tekrar dene");
            }
            else
            {
                _notice.Show(ex.DisplayMessage, NoticeKind.Error, autoHide: false);
            }
        }
        finally
        {
            // Eski kuşaktan gelen yanıt _isLoading'e DOKUNMAZ — yeni sorgunun
            // guard'ını kapatıp çift yüklemeye açardı.
            if (generation == _generation) _isLoading = false;
        }
    }

    private async void ListScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_isLoading || _page >= _pages) return;
        // Loads when the viewport bottom is within 300 px of the content end. For example, with an
        // extent of 2000 and a viewport of 600, an offset of 1100 or more triggers it.
        if (e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - 300) return;
        // Incremented before loading; the catch in LoadPageAsync undoes it on failure.
        _page++;
        await LoadPageAsync(first: false).ConfigureAwait(false);
    }

    private async void Sort_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes before the control is loaded, leaving the first fetch to the
        // Loaded handler.
        if (!IsLoaded) return;
        if (SortBox.SelectedItem is ComboBoxItem { Tag: string sort })
        {
            _sort = sort;
            await ReloadAsync().ConfigureAwait(false);
        }
    }

    private async void Vote_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row's RequestItem; a second click while a vote or submit
        // runs is ignored.
        if (_busy || sender is not FrameworkElement { Tag: RequestItem item }) return;
        _busy = true;
        try
        {
            var result = await App.Api.ToggleRequestVoteAsync(item.Id).ConfigureAwait(true);
            // IndexOf compares records by value. If a refresh replaced the row with a different
            // record during the await, the result is -1 and no row is updated.
            var index = _rows.IndexOf(item);
            // A copy carrying the server's count and vote state replaces the row so the list shows
            // the change.
            if (index >= 0) _rows[index] = item with { VoteCount = result.VoteCount, IsVoted = result.IsVoted };
            _notice.Show(result.IsVoted ? "Oyunuz kaydedildi." : "Oyunuz geri alındı.", NoticeKind.Success);
        }
        catch (ApiException ex)
        {
            _notice.Show("Oy verilemedi: " + ex.DisplayMessage, NoticeKind.Error, autoHide: false);
        }
        finally
        {
            _busy = false;
        }
    }

    private void NewRequest_Click(object sender, RoutedEventArgs e)
    {
        if (_createBlockReason is { } reason)
        {
            _notice.Show(reason, NoticeKind.Warning, autoHide: false);
            return;
        }
        // The button toggles the form; the hint and focus are set only when the form opens.
        NewRequestPanel.Visibility = NewRequestPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (NewRequestPanel.Visibility == Visibility.Visible)
        {
            FormHint.Text = "Kurallar: 24 saatte 1 istek; bekleyen kopya istek açılamaz.";
            GameNameBox.Focus();
        }
    }

    private void CancelForm_Click(object sender, RoutedEventArgs e)
    {
        NewRequestPanel.Visibility = Visibility.Collapsed;
        GameNameBox.Clear();
        DescriptionBox.Clear();
    }

    private void Form_Changed(object sender, TextChangedEventArgs e)
    {
        var name = GameNameBox.Text.Trim();
        var description = DescriptionBox.Text.Trim();
        // Counters show lengths against 100 and 500 but nothing truncates here; only the
        // two-character name minimum gates the button.
        SubmitButton.IsEnabled = !_busy && name.Length >= 2;
        GameNameHint.Text = name.Length == 0 ? "En az 2 karakter." : $"{name.Length}/100";
        DescriptionHint.Text = description.Length == 0 ? string.Empty : $"{description.Length}/500";
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && NewRequestPanel.Visibility == Visibility.Visible)
        {
            // Reuses the cancel handler so Escape also clears both fields.
            CancelForm_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>Yeni istek gönderir (oyun adı en az 2 karakter, açıklama isteğe bağlı); yerel denetim yalnız UX içindir.</summary>
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var name = GameNameBox.Text.Trim();
        // Repeats the button's rule in case the handler runs while the button state is out of
        // date.
        if (name.Length < 2) return;
        var description = DescriptionBox.Text.Trim();
        _busy = true;
        SubmitButton.IsEnabled = false;
        SubmitButton.Content = "GÖNDERİLİYOR…";
        try
        {
            // An empty description is sent as null rather than as an empty string.
            var result = await App.Api.CreateRequestAsync(name, description.Length > 0 ? description : null).ConfigureAwait(true);
            CancelForm_Click(this, new RoutedEventArgs());
            // The list reloads from page one before the success notice appears, so the new request
            // can show up in it.
            await ReloadAsync().ConfigureAwait(true);
            _notice.Show(result.Message ?? "İsteğiniz oluşturuldu.", NoticeKind.Success);
        }
        catch (ApiException ex)
        {
            _notice.Show(ex.DisplayMessage, NoticeKind.Error, autoHide: false);
        }
        finally
        {
            _busy = false;
            SubmitButton.Content = "GÖNDER";
            // Form_Changed never reads its event argument. Running it after _busy clears
            // recomputes the button; after a success the fields are empty, so the button stays
            // disabled.
            Form_Changed(GameNameBox, null!);
        }
    }

    /// <summary>İsteği açan kullanıcının adına tıklama → profil isteği (UserProfileRequested).</summary>
    private void Requester_Click(object sender, MouseButtonEventArgs e)
    {
        // Uses DataContext rather than Tag; a row without a requester name raises nothing.
        if (sender is FrameworkElement { DataContext: RequestItem item } && !string.IsNullOrEmpty(item.RequesterUsername))
            UserProfileRequested?.Invoke(this, item.RequesterUsername);
    }
}
