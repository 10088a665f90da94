/*
 * Shows a server owner a freshly generated one-time code, the server's name with that code
 * appended as an example, and a button to copy the code. A new code is drawn each time the dialog
 * is constructed, so reopening it gives a different code. The copy button switches its label to
 * "Copied" for two seconds by means of a timer, which the close button also stops.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using PelleZa.Database;
using PelleZa.Services;

namespace PelleZa.Dialogs;

/// <summary>
/// Guides an unverified, syndicated server owner through proving they run it. The dialog issues a
/// random one-time code; the intended flow is: put the code in the server's public name → save it →
/// the app re-reads A2S → if the code is present the server is verified & locked (they can't rename it
/// away afterwards); if not, the owner is pointed at the download.
///
/// The re-read step is not wired to a backend yet (no claim/watchdog endpoint exists) — that button is a
/// clearly-labelled placeholder. Everything else (code generation, instructions, copy) is functional.
/// </summary>
public partial class ClaimServerDialog : Window
{
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no ambiguous 0/O/1/I

    private readonly ServerDisplayDto? _server;
    private readonly string _claimCode;
    private DispatcherTimer? _copyResetTimer;

    public ClaimServerDialog(ServerDisplayDto? server = null)
    {
        InitializeComponent();
        _server = server;
        // One code per dialog instance, kept in _claimCode and used for the displayed code, the
        // example name and the clipboard.
        _claimCode = GenerateClaimCode();

        // A null server or a blank name falls back to the generic text. For example, name "Alpha"
        // with code "ZMB-ABCD-EF" gives the example "Alpha [ZMB-ABCD-EF]".
        var name = !string.IsNullOrWhiteSpace(server?.Name) ? server!.Name! : "your server";
        ServerNameText.Text = name;
        CodeText.Text = _claimCode;
        ExampleNameRun.Text = name + " [" + _claimCode + "]";
    }

    /// <summary>Crypto-random code of the form "ZMB-XXXX-XX", drawn from an unambiguous alphabet.</summary>
    private static string GenerateClaimCode()
    {
        const string Prefix = "ZMB-";
        var sb = new StringBuilder(Prefix);
        // Six characters with a dash inserted before the fifth give the prefix plus "XXXX-XX", 11
        // characters in all. Each character is drawn from 32 symbols, so there are 32^6, about
        // 1.07 billion, possible codes.
        for (var i = 0; i < 6; i++)
        {
            if (i == 4) sb.Append('-');
            // GetInt32(Length) returns a uniform value from 0 to 31 from the cryptographic
            // generator, so every index is in range and all symbols are equally likely.
            sb.Append(CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]);
        }
        return sb.ToString();
    }

    private void CopyCodeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_claimCode);
            CopyCodeLabel.Text = "Copied";
            // Stopping and replacing the previous timer means repeated clicks restart the
            // two-second window instead of letting an older tick reset the label early.
            _copyResetTimer?.Stop();
            _copyResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // The tick stops its own timer, so the label resets exactly once per copy.
            _copyResetTimer.Tick += (_, _) => { _copyResetTimer?.Stop(); CopyCodeLabel.Text = "Copy"; };
            _copyResetTimer.Start();
        }
        catch
        {
            // Clipboard busy (another app holding it) — still leave "Copy" so the user can read the code manually.
            CopyCodeLabel.Text = "Copy";
        }
    }

    /// <summary>Placeholder for re-reading the server's public name over A2S and checking for the code. There's no
    /// service behind this yet, so it tells the user verification isn't available instead of pretending to check.</summary>
    private void CheckNowButton_Click(object sender, RoutedEventArgs e)
    {
        StatusPanel.Visibility = Visibility.Visible;
        StatusIcon.Data = (System.Windows.Media.Geometry)FindResource("Icon.Refresh");
        StatusIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextSecondaryBrush");
        StatusText.Text = "Checking your server's public name over A2S…";
        CheckNowButton.IsEnabled = false;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            StatusIcon.Data = (System.Windows.Media.Geometry)FindResource("Icon.Warning");
            StatusIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "WarningBrush");
            StatusText.Text =
                "Verification isn't available yet. The one-time code and the steps above are ready, but the " +
                "service that confirms the code over A2S and records the claim is still being built. You can " +
                "leave the code in your server's name for now — we'll verify it once this is live.";
            CheckNowButton.IsEnabled = true;
        };
        timer.Start();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops any pending label reset so its tick cannot run after the window has closed.
        _copyResetTimer?.Stop();
        DialogResult = false;
        Close();
    }
}
