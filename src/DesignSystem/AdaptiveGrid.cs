/*
 * Lays out the visible children in rows of equal-width columns, with the column count worked out
 * from the width the panel receives. Measure and Arrange each rebuild the visible list and call
 * Layout with their own width, so both passes use the same grid while the width and visibility
 * stay the same. Arrange sizes each row from the DesiredSize values that Measure left on the
 * children.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace EldeVex.DesignSystem;

/// <summary>
/// Панель-сетка с автоматическим числом колонок: столько, сколько колонок шириной не меньше
/// <see cref="MinItemWidth"/> помещается, но не больше <see cref="MaxColumns"/>. Колонки делятся поровну.
/// </summary>
public sealed class AdaptiveGrid : Panel
{
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<AdaptiveGrid, double>(nameof(MinItemWidth), 200.0);

    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<AdaptiveGrid, double>(nameof(ColumnSpacing), 12.0);

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<AdaptiveGrid, double>(nameof(RowSpacing), 12.0);

    /// <summary>Наибольшее число колонок; 0 — без ограничения.</summary>
    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<AdaptiveGrid, int>(nameof(MaxColumns));

    static AdaptiveGrid()
    {
        // A change to any of these four properties invalidates measure, so the grid is recomputed.
        AffectsMeasure<AdaptiveGrid>(MinItemWidthProperty, ColumnSpacingProperty, RowSpacingProperty, MaxColumnsProperty);
    }

    public double MinItemWidth
    {
        get => GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double ColumnSpacing
    {
        get => GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    public double RowSpacing
    {
        get => GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    public int MaxColumns
    {
        get => GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        List<Control> visible = VisibleChildren();
        if (visible.Count == 0)
        {
            // With no visible children the panel asks for zero size, because default Size is 0×0.
            return default;
        }

        (int cols, double colW) = Layout(availableSize.Width, visible.Count);
        // Each child is limited to the column width but gets unbounded height, so it reports its
        // natural height at that width.
        Size childAvail = new(colW, double.PositiveInfinity);
        double height = 0;
        double rowHeight = 0;

        for (int i = 0; i < visible.Count; i++)
        {
            visible[i].Measure(childAvail);
            rowHeight = Math.Max(rowHeight, visible[i].DesiredSize.Height);

            // A row closes after every cols items or at the last item. For example, with 5 items
            // and 2 columns, rows close at i = 1, 3 and 4. RowSpacing goes between rows but not
            // after the last row.
            if ((i + 1) % cols == 0 || i == visible.Count - 1)
            {
                height += rowHeight + (i == visible.Count - 1 ? 0 : RowSpacing);
                rowHeight = 0;
            }
        }

        // With a finite width the panel claims all of it. Otherwise it asks for exactly the
        // columns plus the gaps between them.
        double width = double.IsFinite(availableSize.Width)
            ? availableSize.Width
            : cols * colW + (cols - 1) * ColumnSpacing;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        List<Control> visible = VisibleChildren();
        if (visible.Count == 0)
        {
            return finalSize;
        }

        (int cols, double colW) = Layout(finalSize.Width, visible.Count);
        double y = 0;

        // Rows step by cols. Every cell in a row is arranged at the height of the row's tallest
        // child.
        for (int start = 0; start < visible.Count; start += cols)
        {
            int end = Math.Min(start + cols, visible.Count);
            double rowHeight = 0;

            for (int i = start; i < end; i++)
            {
                rowHeight = Math.Max(rowHeight, visible[i].DesiredSize.Height);
            }

            for (int i = start; i < end; i++)
            {
                // The x position comes from the item's column index within its row.
                double x = (i - start) * (colW + ColumnSpacing);
                visible[i].Arrange(new Rect(x, y, colW, rowHeight));
            }

            y += rowHeight + RowSpacing;
        }

        return finalSize;
    }

    // Ширина, делённая поровну с учётом зазоров; при неограниченной ширине — одна строка, если её не ограничивает MaxColumns.
    private (int Cols, double ColW) Layout(double width, int count)
    {
        // MinItemWidth is clamped to at least 1, which keeps the divisor below positive. A
        // negative spacing counts as no gap.
        double min = Math.Max(1, MinItemWidth);
        double gap = Math.Max(0, ColumnSpacing);

        if (!double.IsFinite(width))
        {
            // With unbounded width, all items fit in one row unless MaxColumns caps them. For
            // example, 5 items with MaxColumns 3 give 3 columns. Each column is the minimum width.
            int inf = MaxColumns > 0 ? Math.Min(count, MaxColumns) : count;
            return (Math.Max(1, inf), min);
        }

        int cols = (int)Math.Floor((width + gap) / (min + gap));
        // A width narrower than one minimum column still gives one column, and that column may be
        // narrower than MinItemWidth.
        cols = Math.Max(1, cols);
        if (MaxColumns > 0)
        {
            cols = Math.Min(cols, MaxColumns);
        }

        double colW = (width - (gap * (cols - 1))) / cols;
        return (cols, Math.Max(0, colW));
    }

    private List<Control> VisibleChildren()
    {
        // Hidden children take no cell.
        List<Control> visible = new(Children.Count);
        foreach (Control child in Children)
        {
            if (child.IsVisible)
            {
                visible.Add(child);
            }
        }

        return visible;
    }
}
