using System;
using Avalonia;
using Avalonia.Controls;

namespace EldeVex.Features.CustomerDisplay;

/// <summary>
/// The "your check" sheet: the running order on the left, the closing actions
/// (tip · total · Pay) on the right. In compact mode the two are stacked, the
/// order above the closing actions.
///
/// The closing column takes a share of the panel width, clamped between a
/// minimum and a maximum. The order gets whatever width is left after the
/// closing column and the gap.
/// </summary>
public sealed class GuestSheetPanel : Panel
{
    /// <summary>
    /// When set, the order and the closing actions are stacked vertically
    /// instead of laid out in two columns.
    /// </summary>
    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<GuestSheetPanel, bool>(nameof(Compact),
            defaultValue: false, inherits: false);

    private const double Gap = 48;
    /// <summary>The closing column, as a share of the panel width.</summary>
    private const double ClosingShare = 0.32;
    /// <summary>The narrowest the closing column gets.</summary>
    private const double ClosingMin = 304;
    /// <summary>The widest the closing column gets.</summary>
    private const double ClosingMax = 480;
    /// <summary>The width assumed when the panel is measured with unbounded width.</summary>
    private const double Reference = 1180;

    static GuestSheetPanel() =>
        AffectsMeasure<GuestSheetPanel>(CompactProperty);

    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    // The split is positional — order on the left, closing actions on the right.
    private Control? Positions => Children.Count > 0 ? Children[0] : null;
    private Control? Closing => Children.Count > 1 ? Children[1] : null;

    public GuestSheetPanel() { }

    /// <summary>
    /// Takes a share of the width, then clamps it: 800 gives 256, raised to 304; 1180 gives 377.6,
    /// kept; 2000 gives 640, capped at 480.
    /// </summary>
    private static double ClosingWidth(double width) =>
        Math.Min(Math.Max(width * ClosingShare, ClosingMin), ClosingMax);

    protected override Size MeasureOverride(Size availableSize)
    {
        // With unbounded width the closing column comes out at 1180 × 0.32 = 377.6, and the panel
        // reports 1180 as its width.
        double width = double.IsInfinity(availableSize.Width) ? Reference : availableSize.Width;
        double height = availableSize.Height;
        // Only the first two children take part; with fewer, the base Panel layout applies.
        if (Positions is not { } positions || Closing is not { } closing)
            return base.MeasureOverride(availableSize);

        if (Compact)
        {
            // The closing actions are measured unbounded so they keep their own
            // height; the order gets what remains.
            closing.Measure(new Size(width, double.PositiveInfinity));
            double orderHeight = double.IsInfinity(height)
                ? double.PositiveInfinity
                : Math.Max(height - closing.DesiredSize.Height, 0);
            positions.Measure(new Size(width, orderHeight));
            return new Size(width, positions.DesiredSize.Height + closing.DesiredSize.Height);
        }

        double closingWidth = ClosingWidth(width);
        // Must match the width given in ArrangeOverride; below 352 (304 + 48) the order gets zero
        // width.
        positions.Measure(new Size(Math.Max(width - closingWidth - Gap, 0), height));
        closing.Measure(new Size(closingWidth, height));
        return new Size(width, Math.Max(positions.DesiredSize.Height, closing.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Positions is not { } positions || Closing is not { } closing)
            return base.ArrangeOverride(finalSize);

        if (Compact)
        {
            // The order is cut to the height left under the closing actions, so those stay fully
            // shown; on a short panel the order gets zero.
            double orderedHeight = Math.Min(positions.DesiredSize.Height,
                Math.Max(finalSize.Height - closing.DesiredSize.Height, 0));
            positions.Arrange(new Rect(0, 0, finalSize.Width, orderedHeight));
            closing.Arrange(new Rect(0, orderedHeight, finalSize.Width, closing.DesiredSize.Height));
            return finalSize;
        }

        // The order keeps the width left over by the closing column and the gap.
        double closingWidth = ClosingWidth(finalSize.Width);
        double positionWidth = Math.Max(finalSize.Width - closingWidth - Gap, 0);
        positions.Arrange(new Rect(0, 0, positionWidth, finalSize.Height));
        // The closing actions keep their desired height and sit at the top instead of stretching.
        closing.Arrange(new Rect(positionWidth + Gap, 0, closingWidth, closing.DesiredSize.Height));
        return finalSize;
    }
}
