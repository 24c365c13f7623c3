/*
 * Login screen that plays an entrance animation on load, turns its two button clicks into events
 * for a host to handle, and shows or hides an error panel. It holds no login state; outcomes come
 * back through Reset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Zalredex.App.Theme;

namespace Zalredex.App.Views;

public partial class LoginView : UserControl
{
    public event EventHandler? DeviceLoginRequested;
    public event EventHandler? LinkLoginRequested;

    public LoginView()
    {
        InitializeComponent();
        // Deferred to Loaded so the animation and focus act on elements already in the visual
        // tree.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Motion.PlayPageEnter(FormRoot, CardSlide);
        SteamButton.Focus();
    }

    private void Steam_Click(object sender, RoutedEventArgs e)
    {
        // Clearing first keeps a message from an earlier failure from staying visible during a new
        // attempt.
        HideError();
        DeviceLoginRequested?.Invoke(this, EventArgs.Empty);
    }

    private void LinkLogin_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        LinkLoginRequested?.Invoke(this, EventArgs.Empty);
    }

    // Public so MainWindow can show a reason when login fails / is
    // cancelled. The forms don't deal with session state.
    public void Reset(string? reason = null)
    {
        // A null or empty reason just clears the panel, so Reset() alone returns the form to its
        // clean state.
        if (string.IsNullOrEmpty(reason)) HideError();
        else ShowError(reason);
        SteamButton.Focus();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
        // The fade restarts from 0 on each call, so a repeated error visibly reappears.
        ErrorPanel.BeginAnimation(OpacityProperty,
            Motion.Spline(0, 1, Motion.Fast));
    }

    private void HideError() => ErrorPanel.Visibility = Visibility.Collapsed;
}
