/*
 * Renders the Root border as a PNG, once, after the first frame when the environment supplies a
 * path, and otherwise stays an ordinary window; the constructor picks the mode and the render
 * handler captures and then always ends the application.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelleZa;

/// <summary>
/// Shell Preview: a standalone window for style review of the shell layout.
/// When WELVAREN_GALLERY_OUT is set it renders its Root to a PNG file and
/// shuts the application down.
/// </summary>
public partial class ShellPreviewWindow : Window
{
    /// <summary>
    /// Target PNG path, taken from WELVAREN_GALLERY_OUT. When set, the window is
    /// placed off-screen, hidden from the taskbar, and once its content has
    /// been rendered the Root element is saved to this file and the app shuts down.
    /// </summary>
    private readonly string? _capturePath;

    public ShellPreviewWindow()
    {
        InitializeComponent();
        _capturePath = Environment.GetEnvironmentVariable("WELVAREN_GALLERY_OUT");
        // An unset or whitespace-only value leaves normal mode with no handler attached.
        if (!string.IsNullOrWhiteSpace(_capturePath))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -6000;
            Top = -6000;
            ShowInTaskbar = false;
            // ContentRendered fires after the first frame, so Root has a laid-out size when the
            // handler reads it.
            ContentRendered += OnContentRenderedCapture;
        }
    }

    private void OnContentRenderedCapture(object? sender, EventArgs e)
    {
        try
        {
            Root.UpdateLayout();
            // Rounding up keeps partial pixels: a width of 320.4 gives a 321-pixel bitmap.
            int w = (int)Math.Ceiling(Root.ActualWidth);
            int h = (int)Math.Ceiling(Root.ActualHeight);
            // A zero-sized Root writes no file but still reaches the shutdown below.
            if (w > 0 && h > 0)
            {
                // Fixed 96 DPI rather than the live monitor DPI.
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(Root);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using var fs = File.Create(_capturePath!);
                enc.Save(fs);
            }
        }
        catch
        {
            // best-effort capture for offline verification only
        }
        finally
        {
            // Runs even when the capture throws, so the hidden window never keeps the process
            // alive.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
