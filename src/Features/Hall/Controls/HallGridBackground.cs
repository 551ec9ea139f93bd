/*
 * Draws a lattice of small filled dots, one at the center of each Step-sized cell, behind other
 * content. The dot geometry is rebuilt only when the control's size or step changes, and the same
 * geometry is reused on later renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EldeVex.Features.Hall.Controls;

public class HallGridBackground : Control
{
    public static readonly StyledProperty<double> StepProperty =
        AvaloniaProperty.Register<HallGridBackground, double>(nameof(Step), 48);

    public static readonly StyledProperty<IBrush?> LineBrushProperty =
        AvaloniaProperty.Register<HallGridBackground, IBrush?>(nameof(LineBrush));

    private const double Dot = 2;

    /// <summary>
    /// Cached geometry, plus the size and step it was built for; these three together decide
    /// whether a rebuild is needed.
    /// </summary>
    private StreamGeometry? _dots;
    private Size _dotsFor;
    private double _dotsStep;

    static HallGridBackground()
    {
        AffectsRender<HallGridBackground>(StepProperty, LineBrushProperty);
    }

    public HallGridBackground()
    {
        // Pointer input passes through to the elements beneath the grid.
        IsHitTestVisible = false;
    }

    public double Step
    {
        get => GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    public IBrush? LineBrush
    {
        get => GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var brush = LineBrush;
        if (brush is null) return;

        var size = Bounds.Size;
        var step = Step;
        // A zero or negative step would make the loops below never end, so drawing stops here.
        if (step <= 0 || size.Width <= 0 || size.Height <= 0) return;

        if (_dots is null || _dotsFor != size || _dotsStep != step)
        {
            var dots = new StreamGeometry();
            using (var c = dots.Open())
            {
                // Dots sit at cell centers: a width of 100 with step 48 gives x = 24 and 72, and
                // stops there because 120 is past the edge.
                for (var y = step / 2; y < size.Height; y += step)
                for (var x = step / 2; x < size.Width; x += step)
                {
                    // Each dot is two clockwise half-circle arcs of radius 1, joined into a
                    // closed, filled figure.
                    c.BeginFigure(new Point(x + Dot / 2, y), true);
                    c.ArcTo(new Point(x - Dot / 2, y), new Size(Dot / 2, Dot / 2), 0, false, SweepDirection.Clockwise, true);
                    c.ArcTo(new Point(x + Dot / 2, y), new Size(Dot / 2, Dot / 2), 0, false, SweepDirection.Clockwise, true);
                    c.EndFigure(true);
                }
            }
            _dots = dots;
            _dotsFor = size;
            _dotsStep = step;
        }

        context.DrawGeometry(brush, null, _dots);
    }
}
