/*
 * The first-run tour: a dimmed layer over the main window with one card per step. Start shows the
 * first step; Next moves on and runs each step's OnShown; the last step's button reads "done" and
 * hides the overlay, raising Finished.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelleZa.Controls;

public partial class TourOverlayControl : UserControl
{
    private IList<TourStep> _steps = Array.Empty<TourStep>();
    private int _index;
    private string _nextText = "Next";
    private string _doneText = "Done";
    private string _progressFormat = "{0} / {1}";

    public event EventHandler? Finished;

    public TourOverlayControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the tour from its first step. <paramref name="progressFormat"/> gets the step number
    /// and the step count, e.g. "Step {0} of {1}".
    /// </summary>
    public void Start(IList<TourStep> steps, string next, string done, string progressFormat)
    {
        if (steps.Count == 0)
            return;

        _steps = steps;
        _nextText = next;
        _doneText = done;
        _progressFormat = progressFormat;
        _index = 0;
        Visibility = Visibility.Visible;
        ShowStep();
    }

    private void ShowStep()
    {
        var step = _steps[_index];
        TitleText.Text = step.Title;
        BodyText.Text = step.Body;
        ProgressText.Text = string.Format(_progressFormat, _index + 1, _steps.Count);
        NextButton.Content = _index == _steps.Count - 1 ? _doneText : _nextText;
        step.OnShown?.Invoke();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_index < _steps.Count - 1)
        {
            _index++;
            ShowStep();
            return;
        }

        Visibility = Visibility.Collapsed;
        Finished?.Invoke(this, EventArgs.Empty);
    }
}
