/*
 * User control that overlays one of three states on a view (loading, empty or error) and starts
 * out collapsed. Every Show method funnels into Apply, which makes the panel visible and sets the
 * visibility of the spinner, glyph, title, body and action button. Hide collapses the panel and
 * stops the spinner. Clicks on the action button are relayed as ActionInvoked, so the host decides
 * what the action does.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zalredex.Core;

namespace Zalredex.App.Theme;

public partial class StatePanel : UserControl
{
    public StatePanel()
    {
        InitializeComponent();
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Raised with this panel as the sender and empty arguments.
    /// </summary>
    public event EventHandler ActionInvoked;

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        ActionInvoked?.Invoke(this, EventArgs.Empty);
    }

    public void Hide()
    {
        StopSpinner();
        Visibility = Visibility.Collapsed;
    }

    public void ShowLoading(string body = null)
    {
        Apply(PanelState.Loading, null, null, body, null);
    }

    public void ShowEmpty(string title, string body = null, string glyphKey = null, string actionText = null)
    {
        Apply(PanelState.Empty, glyphKey, title, body, actionText);
    }

    public void ShowError(string title, string body = null, string actionText = null)
    {
        Apply(PanelState.Error, "IconWarning", title, body, actionText);
    }

    /// <summary>
    /// A null exception throws. IsEndpointMissing selects one of two fixed titles, and
    /// DisplayMessage becomes the body.
    /// </summary>
    public void ShowError(ApiException exception, string actionText = null)
    {
        ArgumentNullException.ThrowIfNull(exception);

        string title = exception.IsEndpointMissing
            ? "Sunucu bu ekranı desteklemiyor"
            : "Bir şeyler ters gitti";

        Apply(PanelState.Error, "IconWarning", title, exception.DisplayMessage, actionText);
    }

    private void Apply(PanelState state, string glyphKey, string title, string body, string actionText)
    {
        Visibility = Visibility.Visible;

        bool loading = state == PanelState.Loading;
        // The spinner is visible and rotating only while loading. Every other state stops it so
        // that a hidden rotation does not keep running.
        Spinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        if (loading)
        {
            StartSpinner();
        }
        else
        {
            StopSpinner();
        }

        // The glyph appears only outside the loading state and when the key resolves to a
        // Geometry. A missing key or a non-Geometry resource hides it. The fill is red for errors
        // and light gray for empty states.
        if (!loading && glyphKey is not null && TryFindResource(glyphKey) is Geometry glyph)
        {
            Glyph.Data = glyph;
            Glyph.Fill = state == PanelState.Error
                ? (Brush)FindResource("PrimaryRedBrush")
                : (Brush)FindResource("LightGrayBrush");
            Glyph.Visibility = Visibility.Visible;
        }
        else
        {
            Glyph.Visibility = Visibility.Collapsed;
        }

        // A null or empty title or body collapses its text block so that it takes no layout space.
        TitleText.Text = title ?? string.Empty;
        TitleText.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;

        BodyTextBlock.Text = body ?? string.Empty;
        BodyTextBlock.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;

        // A null or empty actionText hides the button. ShowLoading never passes one.
        ActionButton.Content = actionText;
        ActionButton.Visibility = string.IsNullOrEmpty(actionText) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void StartSpinner()
    {
        Motion.StartSpin(SpinnerRotation);
    }

    private void StopSpinner()
    {
        Motion.StopSpin(SpinnerRotation);
    }
}
