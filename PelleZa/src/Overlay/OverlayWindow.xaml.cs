/*
 * Shows the view model's segments in a single TextBlock and passes the window handle to
 * NativeMethods once the handle exists. The constructor subscribes to the view model and draws the
 * current segments at once. Later changes to Segments or WarnForeground redraw the text, and the
 * subscription is removed when the window unloads, after which changes are no longer shown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using PelleZa.Overlay.Win32;

namespace PelleZa.Overlay;

public partial class OverlayWindow : Window
{
    private readonly OverlayViewModel _viewModel;
    /// <summary>
    /// Stays zero until SourceInitialized or ReassertTopMost reads the native handle.
    /// </summary>
    private nint _hwnd;

    public OverlayWindow(OverlayViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;
        _viewModel = viewModel;

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        SourceInitialized += OnSourceInitialized;
        Unloaded += (_, _) => _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        RebuildInlines();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new WindowInteropHelper(this).Handle;
        if (_hwnd != nint.Zero)
        {
            NativeMethods.MakeOverlayWindow(_hwnd);
        }
    }

    public void ReassertTopMost()
    {
        if (_hwnd == nint.Zero)
        {
            // Reads the handle here if this is called before SourceInitialized has stored it.
            _hwnd = new WindowInteropHelper(this).Handle;
        }

        NativeMethods.ReassertTopMost(_hwnd);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OverlayViewModel.Segments) or nameof(OverlayViewModel.WarnForeground))
        {
            RebuildInlines();
        }
    }

    /// <summary>
    /// Splits each segment on '\n' into Runs separated by LineBreaks, so "a\nb" becomes Run a,
    /// LineBreak, Run b, and a lone "\n" becomes just a LineBreak. Warn runs take WarnForeground;
    /// other runs inherit the TextBlock's colour.
    /// </summary>
    private void RebuildInlines()
    {
        ContentText.Inlines.Clear();

        foreach (var segment in _viewModel.Segments)
        {
            var parts = segment.Text.Split('\n');
            for (var p = 0; p < parts.Length; p++)
            {
                if (p > 0)
                {
                    ContentText.Inlines.Add(new LineBreak());
                }

                if (parts[p].Length == 0)
                {
                    continue;
                }

                var run = new Run(parts[p]);
                if (segment.Warn)
                {
                    run.Foreground = _viewModel.WarnForeground;
                }

                ContentText.Inlines.Add(run);
            }
        }
    }
}
