/*
 * Collects named vector geometries from application resources and shows them in the wrapping icon
 * list. When the output path is set, capture waits for the first render, saves the bordered
 * content as a PNG, and then always shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelleZa;

public partial class DesignGalleryWindow : Window
{
    /// <summary>
    /// Missing or non-geometry keys are skipped, so the list shows no gaps for them.
    /// </summary>
    private static readonly string[] IconKeys =
    {
        "Icon.Servers", "Icon.Discover", "Icon.Mods", "Icon.Identity", "Icon.Offline",
        "Icon.Settings", "Icon.Backup", "Icon.Maintenance", "Icon.Help", "Icon.About",
        "Icon.Copy", "Icon.Import", "Icon.Edit", "Icon.Web", "Icon.Discord", "Icon.Remove",
        "Icon.Refresh", "Icon.Update", "Icon.More", "Icon.Play", "Icon.Share", "Icon.Link",
        "Icon.Star", "Icon.ChevronDown", "Icon.ChevronRight", "Icon.Check", "Icon.Warning",
        "Icon.Close", "Icon.Add", "Icon.Folder", "Icon.Lock", "Icon.Sun", "Icon.Moon"
    };

    private readonly string? _capturePath;

    public DesignGalleryWindow()
    {
        InitializeComponent();

        var items = new List<IconItem>();
        foreach (var key in IconKeys)
        {
            var geo = TryFindResource(key) as Geometry;
            // The displayed name drops the prefix, so "Icon.ChevronDown" becomes "ChevronDown".
            if (geo is not null)
                items.Add(new IconItem { Name = key["Icon.".Length..], Geometry = geo });
        }

        IconList.ItemsSource = items;

        _capturePath = Environment.GetEnvironmentVariable("WELVAREN_GALLERY_OUT");
        if (!string.IsNullOrWhiteSpace(_capturePath))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -6000;
            Top = -6000;
            ShowInTaskbar = false;
            // ContentRendered fires after the first frame, so layout and bindings are complete
            // before capture.
            ContentRendered += OnContentRenderedCapture;
        }
    }

    private void OnContentRenderedCapture(object? sender, EventArgs e)
    {
        var exitCode = 0;
        try
        {
            Root.UpdateLayout();
            // Ceiling rounds fractional sizes up, so 812.4 becomes 813 and the right edge is not
            // clipped.
            var w = (int)Math.Ceiling(Root.ActualWidth);
            var h = (int)Math.Ceiling(Root.ActualHeight);
            if (w > 0 && h > 0)
            {
                // At 96 DPI, one pixel equals one device-independent unit.
                var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(Root);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var fs = File.Create(_capturePath!);
                encoder.Save(fs);
            }
        }
        catch (Exception ex)
        {
            // Captura de design
            Console.Error.WriteLine($"Gallery capture to '{_capturePath}' failed: {ex}");
            exitCode = 1;
        }
        finally
        {
            // Runs after a save, a zero size or any exception, so capture mode always ends the
            // application.
            Application.Current.Shutdown(exitCode);
        }
    }

    private sealed class IconItem
    {
        public string Name { get; set; } = string.Empty;
        public Geometry? Geometry { get; set; }
    }
}
