/*
 * Drives the single update window: once it has loaded, it runs UpdaterService.RunAsync with a
 * progress callback and then turns the returned outcome into status text and buttons. Progress
 * reports arrive through Progress<T>, which posts to the UI thread that created it, so the
 * callback may touch controls directly. The cancellation source is shared between the run and the
 * Closed handler, so closing the window stops a running update. The exe path and download URL
 * fields are filled when the outcome is shown and are read later by the button handlers.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace QuasaNex;

/// <summary>The window that shows update progress.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set only after a successful outcome and read by the Launch handler; null or empty keeps
    /// Launch hidden.
    /// </summary>
    private string? _clientExePath;
    private string? _downloadUrl;
    private readonly CancellationTokenSource _cts = new();

    private const string UpdaterServiceDownloadUrl = "https://welvaren.example/download";

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Cancelling on close stops the version requests and kills a running update tool; the
        // resulting OperationCanceledException is swallowed in OnLoaded.
        Closed += (_, _) => _cts.Cancel();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Created on the UI thread inside Loaded, so each report is marshalled back here; a null
        // Percent switches the bar to the animated mode.
        var progress = new Progress<UpdaterService.UpdateProgress>(p =>
        {
            StatusText.Text = p.Status;
            if (p.Percent is int pct)
            {
                Progress.IsIndeterminate = false;
                Progress.Value = pct;
            }
            else
            {
                Progress.IsIndeterminate = true;
            }
        });

        // Start animated until we know how far along we are.
        Progress.IsIndeterminate = true;

        UpdaterService.UpdateOutcome outcome;
        try
        {
            outcome = await new UpdaterService().RunAsync(progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            return; // window closed while working
        }
        catch (Exception ex)
        {
            // Any other exception falls back to the failure view with the fixed download page, so
            // the download button is shown.
            ShowFailure($"Something went wrong while updating: {ex.Message}", UpdaterServiceDownloadUrl);
            return;
        }

        Progress.IsIndeterminate = false;

        if (outcome.Success && outcome.AlreadyCurrent)
        {
            Progress.Value = 100;
            StatusText.Text = "You're already on the latest version.";
            DetailText.Text = $"Version {outcome.TargetVersion} ({outcome.TrackDisplay}).";
            _clientExePath = outcome.ClientExePath;
            // Launch is offered only when an app-* folder holding the client exe was found.
            LaunchButton.Visibility = string.IsNullOrEmpty(_clientExePath) ? Visibility.Collapsed : Visibility.Visible;
            CloseButton.Visibility = Visibility.Visible;
        }
        else if (outcome.Success)
        {
            Progress.Value = 100;
            StatusText.Text = "Update complete — you can launch Welvaren now.";
            DetailText.Text = $"Updated to {outcome.TargetVersion} ({outcome.TrackDisplay}).";
            _clientExePath = outcome.ClientExePath;
            LaunchButton.Visibility = string.IsNullOrEmpty(_clientExePath) ? Visibility.Collapsed : Visibility.Visible;
            CloseButton.Visibility = Visibility.Visible;
        }
        else
        {
            // The download button appears only when the outcome carries a page URL.
            ShowFailure(outcome.ErrorMessage ?? "The update could not be completed.", outcome.DownloadPageUrl);
        }
    }

    private void ShowFailure(string message, string? downloadUrl)
    {
        Progress.IsIndeterminate = false;
        Progress.Value = 0;
        StatusText.Text = message;
        _downloadUrl = downloadUrl;
        DownloadButton.Visibility = string.IsNullOrEmpty(downloadUrl) ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A failed launch is ignored, and the window closes either way.
    /// </summary>
    private void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_clientExePath))
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = _clientExePath, UseShellExecute = true });
            }
            catch
            {
            }
        }
        Close();
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_downloadUrl))
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = _downloadUrl, UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
