/*
 * Draws a clockwise progress arc whose geometry is rebuilt whenever the Size or Progress
 * dependency property changes. HalfSize and ProgressPath are plain properties, so the control
 * raises its own PropertyChanged for them to keep markup bindings current. The arc starts at the
 * top of a circle inset by one unit.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelleZa.Controls;

public partial class RefreshCountdownCircle : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// The default of 20 gives a radius of 9 about a centre at (10, 10).
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(RefreshCountdownCircle),
            new PropertyMetadata(20.0, OnSizeChanged));

    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(RefreshCountdownCircle),
            new PropertyMetadata(0.0, OnProgressChanged));

    private Geometry _progressPath = Geometry.Empty;

    public RefreshCountdownCircle()
    {
        this.InitializeComponent();
        // Property callbacks don't run for default values, so the path is built once here; with
        // the default Progress of 0 it stays empty.
        this.UpdateProgressPath();
    }

    public double Size
    {
        get { return (double)this.GetValue(SizeProperty); }
        set { this.SetValue(SizeProperty, value); }
    }

    public double Progress
    {
        get { return (double)this.GetValue(ProgressProperty); }
        // Clamping happens only in this wrapper; bindings and SetValue bypass it, and
        // UpdateProgressPath treats values at or below 0 as empty and at or above 1 as a full
        // circle.
        set { this.SetValue(ProgressProperty, Math.Max(0.0, Math.Min(1.0, value))); }
    }

    /// <summary>
    /// Not a dependency property; OnSizeChanged raises its change notification.
    /// </summary>
    public double HalfSize => this.Size / 2.0;

    public Geometry ProgressPath
    {
        get => this._progressPath;
        set
        {
            this._progressPath = value;
            this.OnPropertyChanged(nameof(this.ProgressPath));
        }
    }

    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RefreshCountdownCircle circle)
        {
            circle.OnPropertyChanged(nameof(circle.HalfSize));
            circle.UpdateProgressPath();
        }
    }

    private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RefreshCountdownCircle circle)
        {
            circle.UpdateProgressPath();
        }
    }

    private void UpdateProgressPath()
    {
        double progress = this.Progress;
        double size = this.Size;

        if (progress <= 0)
        {
            this.ProgressPath = Geometry.Empty;
            return;
        }

        // The one-unit margin means Size 20 spans 1 to 19, so the arc starts at (10, 1).
        double radius = (size - 2) / 2;
        double halfSize = this.HalfSize;
        double centerY = this.HalfSize;
        double angle = progress * 360;

        // Handle full circle case (360) - use a simple EllipseGeometry
        if (angle >= 360)
        {
            // A full sweep would end where it starts and draw nothing, so a whole ellipse in the
            // same inset square is used.
            this.ProgressPath = new EllipseGeometry(new Rect(1, 1, size - 2, size - 2));
            return;
        }

        // Create arc using PathGeometry with segments
        var figure = new PathFigure
        {
            StartPoint = new Point(halfSize, 1),
            IsClosed = false,
        };

        // For Size 20 and Progress 0.75 the angle is 270, the end is (1, 10) and IsLargeArc takes
        // the long way round.
        var arc = new ArcSegment
        {
            Size = new Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = angle > 180,
            Point = this.CalculatePointOnCircle(halfSize, centerY, radius, angle),
        };

        figure.Segments.Add(arc);

        var pathGeometry = new PathGeometry();
        pathGeometry.Figures.Add(figure);

        this.ProgressPath = pathGeometry;
    }

    /// <summary>
    /// Angles run clockwise from the top, and y is subtracted because screen y grows downward; 90
    /// degrees at radius 9 about (10, 10) gives (19, 10).
    /// </summary>
    private Point CalculatePointOnCircle(double centerX, double centerY, double radius, double angleDegrees)
    {
        double angleRadians = angleDegrees * Math.PI / 180;
        double x = centerX + (radius * Math.Sin(angleRadians));
        double y = centerY - (radius * Math.Cos(angleRadians));
        return new Point(x, y);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
