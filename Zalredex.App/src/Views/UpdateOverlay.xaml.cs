/*
 * Screen for the update flow. The host calls Begin once per attempt, then the stage methods as the
 * updater advances, and listens to the three request events raised by the action buttons. The
 * progress area switches between a determinate fill bar, scaled horizontally through FillScale,
 * and an indeterminate runner driven by Motion; _runnerActive records which one is live. A
 * three-dot step indicator marks the stage, and ReportDownload keeps a smoothed download speed in
 * fields that Begin resets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Zalredex.App.Theme;
using Zalredex.Updater;

namespace Zalredex.App.Views;

/// <summary>
/// Güncelleme akışının ekranı.
/// </summary>
public partial class UpdateOverlay : UserControl
{
    public event EventHandler? RetryRequested;
    public event EventHandler? DownloadPageRequested;
    public event EventHandler? LaterRequested;

    public UpdateOverlay()
    {
        InitializeComponent();
        // Stops the shuttle animation when the control leaves the visual tree.
        Unloaded += (_, _) => StopRunner();
    }

    #region State setters

    /// <summary>
    /// With toVersion null, only the current version is shown. The speed fields are reset so a
    /// retry does not mix old byte counts into the new rate.
    /// </summary>
    public void Begin(string fromVersion, string? toVersion, bool forced)
    {
        TitleText.Text = forced ? "Güncelleme gerekiyor" : "Çevirihane güncelleniyor";
        VersionText.Text = toVersion is null ? fromVersion : $"{fromVersion}  →  {toVersion}";
        NoteText.Text = forced
            ? "Bu sürüm artık desteklenmiyor; yeni sürüm şimdi kuruluyor. Oturumunuz, ayarlarınız ve kurulu çevirileriniz korunuyor — yeniden giriş yapmanız gerekmeyecek."
            : "Oturumunuz, ayarlarınız ve kurulu çevirileriniz korunuyor. Kurulum birkaç saniye sürer; program kendiliğinden yeniden açılır.";
        _lastSampleAt = default;
        _lastSampleBytes = 0;
        _bytesPerSecond = 0;
        SetDeterminate(0, animate: false);
        PercentText.Text = string.Empty;
        DetailText.Text = string.Empty;
        ActionRow.Visibility = Visibility.Collapsed;
        // Step 0 leaves all three dots unfilled and no label emphasized.
        SetStep(0);
    }

    /// <summary>Sürüm denetimi sürüyor: belirsiz ilerleme şeridi.</summary>
    public void ShowChecking()
    {
        SetStage("Yeni sürüm aranıyor…", string.Empty);
        ShowRunner();
        SetStep(0);
    }

    public void ReportDownload(UpdateDownloadProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        // Hız: gerçek bayt farkının kayan ortalaması; ağ dalgalanmasına karşı geçmiş yüksek ağırlıkta.
        var now = DateTime.UtcNow;
        // The first report only records a baseline, so the speed stays at its previous value (0
        // after Begin) until a later report.
        if (_lastSampleAt == default)
        {
            _lastSampleAt = now;
            _lastSampleBytes = progress.BytesReceived;
        }
        else
        {
            var dt = (now - _lastSampleAt).TotalSeconds;
            // Reports less than 0.4 s apart keep the old baseline, so bytes accumulate until the
            // gap is long enough and tiny intervals don't produce noisy rates.
            if (dt >= 0.4)
            {
                var instant = (progress.BytesReceived - _lastSampleBytes) / dt;
                // The first measured sample is taken as is. After that, history weighs 0.7: for
                // example, 1,000,000 B/s smoothed and 2,000,000 instant give 1,300,000.
                _bytesPerSecond = _bytesPerSecond <= 0 ? instant : _bytesPerSecond * 0.7 + instant * 0.3;
                _lastSampleAt = now;
                _lastSampleBytes = progress.BytesReceived;
            }
        }

        // Step 2 fills the first two dots and emphasizes the second label.
        SetStep(2);
        StopRunner();

        // Without a known percent, the bar keeps its last value. A value of 42.7 sets the fraction
        // to 0.427 and shows "%42".
        if (progress.Percent is { } percent)
        {
            SetDeterminate(percent / 100, animate: true);
            PercentText.Text = $"%{Math.Floor(percent).ToString("0", System.Globalization.CultureInfo.CurrentCulture)}";
        }

        StageText.Text = "İndiriliyor";
        DetailText.Text = UpdateProgressFormat.Detail(progress.BytesReceived, progress.TotalBytes, _bytesPerSecond);

        // İnen bayt bilinen toplama ulaşınca işlem indirme değil doğrulamadır — etap otomatik ilerlesin.
        if (progress.TotalBytes is > 0 && progress.BytesReceived >= progress.TotalBytes)
        {
            // Switches to verification at once; ShowVerifying overwrites the stage and detail
            // texts set just above.
            ShowVerifying();
        }
    }

    public void ShowVerifying()
    {
        SetStage("Doğrulanıyor", "Paketin imzası ve özeti denetleniyor…");
        PercentText.Text = string.Empty;
        // İndirme bitmiş, denetim henüz sonuç üretmemiş: tam dolu çubuk.
        SetDeterminate(1, animate: true);
        SetStep(2);
    }

    public void ShowInstalling()
    {
        SetStage("Kuruluyor", "Program birazdan kapanıp yeni sürümle yeniden açılacak.");
        PercentText.Text = string.Empty;
        ShowRunner();
        // Step 3 fills all dots and emphasizes the third label.
        SetStep(3);
        ActionRow.Visibility = Visibility.Collapsed;
    }

    /// <summary>İndirici başka işlemle meşgul: çubuk dolu, erteleme isteğe bağlı.</summary>
    public void ShowWaiting(string message, bool canDefer)
    {
        SetStage("Bekleniyor", message);
        PercentText.Text = string.Empty;
        SetDeterminate(1, animate: true);
        SetStep(2);
        // Only the Later button can appear here, and only if canDefer is true.
        ShowActions(retry: false, downloadPage: false, later: canDefer, laterText: "Arka planda bekle");
    }

    public void ShowError(string message, bool canDefer, bool offerDownloadPage = true)
    {
        SetStage("Güncelleme tamamlanamadı", message);
        PercentText.Text = string.Empty;
        StopRunner();
        // The step and bar are left as they were, so the failure still shows how far the update
        // got.
        ShowActions(retry: true, offerDownloadPage, later: canDefer, laterText: "Sonra");
    }

    private void SetStage(string stage, string detail)
    {
        StageText.Text = stage;
        DetailText.Text = detail;
    }

    private void ShowActions(bool retry, bool downloadPage, bool later, string laterText)
    {
        RetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        DownloadPageButton.Visibility = downloadPage ? Visibility.Visible : Visibility.Collapsed;
        LaterButton.Visibility = later ? Visibility.Visible : Visibility.Collapsed;
        LaterText.Text = laterText;
        // The whole row is hidden whenever none of the three buttons is shown.
        ActionRow.Visibility = retry || downloadPage || later ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Üç basamaklı adım göstergesi; <paramref name="current"/> = etkin basamak.</summary>
    private void SetStep(int current)
    {
        var done = (Brush)FindResource("PrimaryRedBrush");
        var pending = (Brush)FindResource("LightGrayBrush");
        var activeText = (Brush)FindResource("TextPrimaryBrush");
        var mutedText = (Brush)FindResource("TextSecondaryBrush");
        (Ellipse Dot, TextBlock Label)[] steps =
        [
            (StepDot1, StepText1),
            (StepDot2, StepText2),
            (StepDot3, StepText3),
        ];
        // Dots with index below current are filled, and the label at current-1 is emphasized, so
        // current 0 shows nothing active.
        for (var i = 0; i < steps.Length; i++)
        {
            var reached = i < current; // etkin ve geçmiş basamaklar dolgun
            steps[i].Dot.Fill = reached ? done : pending;
            steps[i].Label.Foreground = i == current - 1 ? activeText : mutedText;
            steps[i].Label.FontWeight = i == current - 1 ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    #endregion

    #region Progress bar

    private void SetDeterminate(double fraction, bool animate)
    {
        // Any determinate update first ends the runner, so the runner and fill bar are never
        // visible together.
        StopRunner();
        FillBar.Visibility = Visibility.Visible;
        var value = Math.Clamp(fraction, 0, 1);
        if (animate && Motion.Enabled)
        {
            FillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(value, Motion.Base)
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        else
        {
            // Null removes a running animation so the local ScaleX applies immediately, for
            // example when Begin resets to 0 mid-animation.
            FillScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            FillScale.ScaleX = value;
        }
    }

    /// <summary>
    /// Belirsiz ilerleme şeridini başlatır.
    /// </summary>
    private void ShowRunner()
    {
        // Repeated calls, such as ShowChecking followed by ShowInstalling, don't restart the
        // shuttle.
        if (_runnerActive)
        {
            return;
        }

        FillBar.Visibility = Visibility.Collapsed;
        RunnerTrack.Visibility = Visibility.Visible;

        // Gidiş aralığı ölçülmüş genişlikten türetilir.
        var width = Math.Max(300, RunnerTrack.ActualWidth);
        if (!Motion.StartShuttle(RunnerShift, from: -150, to: width))
        {
            // Hareket kapalı: şerit yerine yarı dolu sabit çubuk.
            RunnerTrack.Visibility = Visibility.Collapsed;
            // The StopRunner call inside SetDeterminate does nothing here, because _runnerActive
            // is still false.
            SetDeterminate(0.5, animate: false);
            return;
        }

        _runnerActive = true;
    }

    private void StopRunner()
    {
        if (!_runnerActive)
        {
            return;
        }

        _runnerActive = false;
        Motion.StopShuttle(RunnerShift);
        RunnerTrack.Visibility = Visibility.Collapsed;
        // The fill bar reappears with whatever scale it last had.
        FillBar.Visibility = Visibility.Visible;
    }

    #endregion

    #region Hız ve kalan-süre kestirimi

    /// <summary>
    /// State of the last accepted speed sample; the default timestamp means no sample has been
    /// taken yet.
    /// </summary>
    private DateTime _lastSampleAt;
    private long _lastSampleBytes;
    private double _bytesPerSecond;
    private bool _runnerActive;

    #endregion

    /// <summary>
    /// The buttons only raise events; the host decides what retry, the download page and later
    /// actually do.
    /// </summary>
    private void Retry_Click(object sender, RoutedEventArgs e) => RetryRequested?.Invoke(this, EventArgs.Empty);
    private void DownloadPage_Click(object sender, RoutedEventArgs e) => DownloadPageRequested?.Invoke(this, EventArgs.Empty);
    private void Later_Click(object sender, RoutedEventArgs e) => LaterRequested?.Invoke(this, EventArgs.Empty);
}
