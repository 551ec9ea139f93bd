/*
 * Places hall tables on a panel by fractional coordinates: each child carries NormalizedX and
 * NormalizedY attached values, and arrange puts the child's center at that fraction of the panel's
 * width and height. Every child gets the same square side from SideFor, which both measure and
 * arrange call with the panel's size.
 */
using Avalonia;
using Avalonia.Controls;

namespace EldeVex.Features.Hall.Controls;

/// <summary>
/// Canvas with absolute-positioned children: each child's center is placed at
/// <c>NormalizedX/Y * canvasSize</c>.
/// </summary>
public class HallCanvas : Panel
{
    public const double MaxSide = 116;
    public const double MinSide = 64;
    private const double CanvasShare = 5.2;

    /// <summary>
    /// The registered name is NormalizedX once the suffix is stripped, and the default of 0.5
    /// centers a child that never sets it.
    /// </summary>
    public static readonly AttachedProperty<double> NormalizedXProperty =
        AvaloniaProperty.RegisterAttached<HallCanvas, Control, double>(nameof(NormalizedXProperty).Replace("Property", ""), 0.5);

    public static readonly AttachedProperty<double> NormalizedYProperty =
        AvaloniaProperty.RegisterAttached<HallCanvas, Control, double>(nameof(NormalizedYProperty).Replace("Property", ""), 0.5);

    static HallCanvas()
    {
        // Changing either value on a child re-runs this panel's arrange, so moving a table needs
        // no manual invalidation.
        AffectsParentArrange<HallCanvas>(NormalizedXProperty, NormalizedYProperty);
    }

    public static void SetNormalizedX(Control control, double value) => control.SetValue(NormalizedXProperty, value);
    public static double GetNormalizedX(Control control) => control.GetValue(NormalizedXProperty);
    public static void SetNormalizedY(Control control, double value) => control.SetValue(NormalizedYProperty, value);
    public static double GetNormalizedY(Control control) => control.GetValue(NormalizedYProperty);

    /// <param name="canvas">Hall surface size.</param>
    /// <returns>Child side for the canvas, clamped between MinSide and MaxSide.</returns>
    public static double SideFor(Size canvas)
    {
        // Example: 520x400 gives floor(400 / 5.2) = 76, which is within bounds; 800x700 gives 134,
        // clamped down to 116; a zero dimension gives 0, raised to 64.
        var floored = Math.Floor(Math.Min(canvas.Width, canvas.Height) / CanvasShare);
        return Math.Min(MaxSide, Math.Max(MinSide, double.IsFinite(floored) ? floored : MaxSide));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Infinite space counts as zero, so SideFor yields MinSide and the panel requests no size
        // on that axis.
        var canvas = new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        var side = SideFor(canvas);
        var tile = new Size(side, side);
        foreach (var child in Children)
            child.Measure(tile);
        return canvas;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var side = SideFor(finalSize);
        foreach (var child in Children)
        {
            // Example: X of 0.5 on an 800-wide panel with side 116 gives a center of 400 and a
            // left edge of 342.
            var cx = GetNormalizedX(child) * finalSize.Width;
            var cy = GetNormalizedY(child) * finalSize.Height;
            child.Arrange(new Rect(cx - side / 2, cy - side / 2, side, side));
        }
        return finalSize;
    }
}
