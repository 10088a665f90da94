/*
 * Draws a ring that fills clockwise from the top as Progress goes from 0 to 1. Size and Progress
 * are dependency properties whose change callbacks rebuild ProgressPath, a plain property
 * announced through INotifyPropertyChanged that the XAML Path binds to. The result is an empty
 * geometry at zero or below, a closed ellipse at a full turn, and an open arc in between.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelleZa.Controls
{

  public partial class RefreshCountdownCircle : UserControl, INotifyPropertyChanged
  {

    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
      nameof(Size), typeof(double), typeof(RefreshCountdownCircle), 
        new PropertyMetadata(20.0, OnSizeChanged));

    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
      nameof(Progress), typeof(double), typeof(RefreshCountdownCircle), 
        new PropertyMetadata(0.0, OnProgressChanged));

    public double Size
    {
        get { return (double)GetValue(SizeProperty); }
        set { SetValue(SizeProperty, value); }
    }

    public double Progress
    {
        get { return (double)GetValue(ProgressProperty); }
        // The clamp to 0 through 1 only applies through this wrapper; bindings, styles and direct
        // SetValue calls skip it, and UpdateProgressPath then treats values above 1 as a full
        // circle and values below 0 as empty.
        set { SetValue(ProgressProperty, Math.Max(0, Math.Min(1, value))); }
    }

    /// <summary>
    /// Not a dependency property, so OnSizeChanged raises its change notification by hand.
    /// </summary>
    public double HalfSize => Size / 2;

    private Geometry _progressPath = Geometry.Empty;
    public Geometry ProgressPath
    {
        get { return _progressPath; }
        set
        {
            _progressPath = value;
            OnPropertyChanged(nameof(ProgressPath));
        }
    }

    public RefreshCountdownCircle()
    {
        InitializeComponent();
        // Builds the initial geometry; with the default Progress of 0 this is Geometry.Empty.
        UpdateProgressPath();
    }

    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RefreshCountdownCircle circle)
        {
            circle.OnPropertyChanged(nameof(HalfSize));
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
        double progress = Progress;
        double size = Size;

        if (progress <= 0)
        {
            ProgressPath = Geometry.Empty;
            return;
        }

        // Keeps the 2 pixel stroke inside the control's bounds: Size 20 gives a radius of 9 around
        // a centre at (10, 10).
        double radius = (size - 2) / 2; // Account for stroke width
        double centerX = HalfSize;
        double centerY = HalfSize;
        
        // Calculate angle in degrees
        double angleDegrees = progress * 360;
        
        // A full turn is drawn as an ellipse because an arc that ends at its own start point draws
        // nothing.
        if (angleDegrees >= 360)
        {
            // Full circle - create an ellipse
            var fullCircle = new EllipseGeometry
            {
                RadiusX = radius,
                RadiusY = radius,
                Center = new Point(centerX, centerY)
            };
            ProgressPath = fullCircle;
            return;
        }

        // Create a path for partial circle
        var figure = new PathFigure
        {
            StartPoint = new Point(centerX, 1), // Top center
            IsClosed = false
        };
        
        // The start Y of 1 equals centerY - radius, since Size/2 - (Size-2)/2 = 1, so the arc
        // starts at the top of its circle. IsLargeArc picks the longer of the two arcs joining the
        // same endpoints once the sweep passes 180 degrees.
        var arc = new ArcSegment
        {
            Size = new Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = angleDegrees > 180,
            Point = CalculatePointOnCircle(centerX, centerY, radius, angleDegrees)
        };
        
        figure.Segments.Add(arc);
        
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        
        ProgressPath = geometry;
    }

    private Point CalculatePointOnCircle(double centerX, double centerY, double radius, double angleDegrees)
    {
        // Convert degrees to radians; the angle runs clockwise from the top
        double angle = (angleDegrees * Math.PI / 180) ;
        
        // Sine for X and minus cosine for Y make 0 degrees the top and measure clockwise: Size 20
        // and Progress 0.25 give 90 degrees and the point (10 + 9, 10 - 0) = (19, 10).
        double x = centerX + radius * Math.Sin(angle);
        double y = centerY - radius * Math.Cos(angle);
        
        return new Point(x, y);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
