using System.Windows;
using System.Windows.Input;
using App.Desktop;
using Reflex.Models;

namespace Reflex.Views;

/// <summary>
/// The page shown before sign-in that checks for a newer version and installs it.
/// </summary>
public partial class UpdateWindow : Window
{
    /// How long to wait for the update server before allowing the user back in regardless.
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(6);

    private readonly SelfUpdater _updates;
    /// <summary>
    /// Continuations run asynchronously so Continue_Click returns before RunAsync resumes.
    /// </summary>
    private readonly TaskCompletionSource _continue = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _skip = new();

    public UpdateWindow(SelfUpdater updates)
    {
        InitializeComponent();
        _updates = updates;
        VersionText.Text = "Version " + AppInfo.Version;
    }

    /// <summary>
    /// Resolves true when the application is about to restart, false when sign-in should
    /// continue as normal.
    /// </summary>
    public async Task<bool> RunAsync()
    {
        ReleaseInfo? release;

        // Either Skip or the six-second timeout cancels the check. The timeout covers only the
        // check, not the download.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_skip.Token))
        {
            timeout.CancelAfter(CheckTimeout);
            release = await _updates.CheckForUpdateAsync(timeout.Token);
        }

        // Nothing to install, or the user moved on: get out of the way.
        if (release is null || _skip.IsCancellationRequested) return false;

        ReleaseTitle.Text = "Update " + AppInfo.TrimVersion(release.Version);
        // A null or empty notes list falls back to a single generic line. At most 12 lines are
        // shown.
        var notes = release.Notes is { Length: > 0 } ? release.Notes : ["Improvements and fixes"];
        ReleaseNotes.Text = string.Join("\n", notes.Take(12).Select(n => "• " + n));
        ReleasePanel.Visibility = Visibility.Visible;

        BarHost.Visibility = Visibility.Visible;
        PercentText.Visibility = Visibility.Visible;
        PercentText.Text = "0%";
        SkipButton.Visibility = Visibility.Visible;
        StatusText.Text = "Installing the update…";

        var progress = new Progress<double>(ShowProgress);
        // Only Skip cancels the download; no timeout applies here. Progress reports arrive on the
        // UI thread because the Progress was created there.
        UpdateResult result = await _updates.DownloadAsync(release, progress, _skip.Token);

        if (result.Ok)
        {
            // ShowProgress expects a percentage from 0 to 100, not a fraction.
            ShowProgress(100);
            SkipButton.Visibility = Visibility.Collapsed;
            StatusText.Text = "Installed. Restarting Reflex…";
            await Task.Delay(800);
            return true;
        }

        // Skipped: settle back to the sign-in window as if nothing happened.
        if (_skip.IsCancellationRequested) return false;

        BarHost.Visibility = Visibility.Collapsed;
        PercentText.Visibility = Visibility.Collapsed;
        SkipButton.Visibility = Visibility.Collapsed;
        StatusText.Text = (result.Error ?? "The update failed.") + "\nYou can keep using this version.";
        ContinueButton.Visibility = Visibility.Visible;

        // Waits with no limit until Continue is clicked.
        await _continue.Task;
        return false;
    }

    private void ShowProgress(double percent)
    {
        // Out-of-range reports are clamped, for example 130 fills the bar to 100%. The width is
        // read on every call.
        BarFill.Width = Math.Max(0, BarHost.ActualWidth * Math.Clamp(percent, 0, 100) / 100);
        PercentText.Text = $"{percent:0}%";
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Disabling prevents repeated clicks while the download winds down.
        SkipButton.IsEnabled = false;
        StatusText.Text = "Skipping…";
        _skip.Cancel();
    }

    private void Continue_Click(object sender, RoutedEventArgs e) => _continue.TrySetResult();

    // No chrome: drag from anywhere that is not a button.
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
