/*
 * Lays out the first two children as a main column and an aside, side by side when the width
 * allows and stacked vertically otherwise. Measure and arrange both call Split with the offered
 * width, so the two passes choose the same mode; when Split returns null, both walk the order from
 * Stacked. Children past the second get zero size side by side but join the stack otherwise.
 */
using Avalonia;
using Avalonia.Controls;

namespace EldeVex.Features.Store.Kit;

/// <summary>
/// Каркас двух колонок: основного содержимого (первый дочерний элемент) и боковой панели (второй).
/// <para>
/// При достаточной ширине колонки стоят рядом с промежутком <c>Gap</c>, обе ограничены сверху;
/// если места мало или одна из колонок скрыта, элементы складываются в стек с отступом
/// <c>RowSpacing</c>.
/// </para></summary>
public sealed class AsideColumns : Panel
{
    public static readonly StyledProperty<double> MainMinWidthProperty = AvaloniaProperty.Register<AsideColumns, double>(nameof(MainMinWidth), 560);
    public static readonly StyledProperty<double> AsideMinWidthProperty = AvaloniaProperty.Register<AsideColumns, double>(nameof(AsideMinWidth), 280);
    public static readonly StyledProperty<bool> AsideFirstWhenStackedProperty = AvaloniaProperty.Register<AsideColumns, bool>(nameof(AsideFirstWhenStacked));
    public static readonly StyledProperty<double> StackedAsideMaxWidthProperty = AvaloniaProperty.Register<AsideColumns, double>(nameof(StackedAsideMaxWidth), 720);

    static AsideColumns()
    {
        // Changing any of these four properties re-runs measure, and arrange with it, so the
        // layout mode is recomputed.
        AffectsMeasure<AsideColumns>(AsideFirstWhenStackedProperty, StackedAsideMaxWidthProperty, MainMinWidthProperty, AsideMinWidthProperty);
    }

    public double MainMinWidth { get { return GetValue(MainMinWidthProperty); } set { SetValue(MainMinWidthProperty, value); } }
    public double AsideMinWidth { get { return GetValue(AsideMinWidthProperty); } set { SetValue(AsideMinWidthProperty, value); } }
    public bool AsideFirstWhenStacked { get { return GetValue(AsideFirstWhenStackedProperty); } set { SetValue(AsideFirstWhenStackedProperty, value); } }
    public double StackedAsideMaxWidth { get { return GetValue(StackedAsideMaxWidthProperty); } set { SetValue(StackedAsideMaxWidthProperty, value); } }

    private const double MainMax = 720;
    private const double AsideMax = 720;
    private const double AsideMinCap = 400;
    private const double Gap = 32;
    private const double RowSpacing = 28;

    /// <summary>Основная колонка — первый дочерний элемент.</summary>
    private Control? Main => Children.Count > 0 ? Children[0] : null;

    private Control? Aside => Children.Count > 1 ? Children[1] : null;

    /// <summary>Ширины колонок при раскладке рядом; <c>null</c>, если нужен стек.</summary>
    private (double Main, double Aside)? Split(double width)
    {
        // Infinite width or a missing or hidden column forces the stack; this also guarantees Main
        // and Aside are non-null for the callers' null-forgiving uses.
        if (double.IsInfinity(width) ||
            Main is not { IsVisible: true } ||
            Aside is not { IsVisible: true })
        {
            return null;
        }

        var aside = Math.Min(AsideMinWidth, AsideMinCap);
        // Side by side needs room for MainMinWidth, the gap and the capped aside minimum: with
        // defaults 560 + 32 + 280 = 872; AsideMinWidth 500 would count as 400 here.
        if (width < MainMinWidth + Gap + aside)
        {
            return null;
        }

        // The aside takes whatever exceeds the gap plus a full main column, clamped to [aside,
        // AsideMax], and the main column gets the rest, at most MainMax. For width 1200:
        // clamp(448, 280, 720) = 448 and main 720. For 2000: 720 and 720, leaving 528 unused on
        // the right.
        var bonus = Math.Clamp(width - Gap - MainMax, aside, AsideMax);
        return (Math.Min(width - Gap - bonus, MainMax), bonus);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Split(availableSize.Width) is { } split)
        {
            // Height is unbounded so each column reports its natural height; the panel's height is
            // the taller of the two.
            Main!.Measure(new Size(split.Main, double.PositiveInfinity));
            Aside!.Measure(new Size(split.Aside, double.PositiveInfinity));
            foreach (var control in Children.Skip(2))
            {
                control.Measure(default);
            }

            return new Size(availableSize.Width, Math.Max(Main.DesiredSize.Height, Aside.DesiredSize.Height));
        }

        // Слишком узко: стек, без промежутка посередине.
        var height = 0.0;
        var width = 0.0;
        var count = 0;
        foreach (var (control, max) in Stacked())
        {
            // Hidden children are still measured but add neither height nor RowSpacing; spacing
            // goes only before the second and later visible ones.
            control.Measure(new Size(Math.Min(availableSize.Width, max), double.PositiveInfinity));
            if (!control.IsVisible)
            {
                continue;
            }

            height += control.DesiredSize.Height + (count > 0 ? RowSpacing : 0);
            width = Math.Max(width, control.DesiredSize.Width);
            count++;
        }

        // With unbounded width the panel reports its widest child; otherwise it takes the full
        // available width.
        return new Size(double.IsInfinity(availableSize.Width) ? width : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Split(finalSize.Width) is { } split)
        {
            Main!.Arrange(new Rect(0, 0, split.Main, Main.DesiredSize.Height));
            Aside!.Arrange(new Rect(split.Main + Gap, 0, split.Aside, Aside.DesiredSize.Height));
            foreach (var control in Children.Skip(2))
            {
                control.Arrange(default);
            }

            return finalSize;
        }

        var y = 0.0;
        var first = true;
        foreach (var (control, max) in Stacked())
        {
            if (!control.IsVisible)
            {
                // Hidden children get an empty rect and do not advance y.
                control.Arrange(default);
                continue;
            }

            if (!first)
            {
                y += RowSpacing;
            }

            // Each child is left-aligned and no wider than its cap from Stacked.
            var width = Math.Min(finalSize.Width, max);
            control.Arrange(new Rect(0, y, width, control.DesiredSize.Height));
            y += control.DesiredSize.Height;
            first = false;
        }

        return finalSize;
    }

    /// <summary>
    /// Yields the stack order with each child's width cap: main at MainMax, aside at
    /// StackedAsideMaxWidth, swapped when AsideFirstWhenStacked is set, then any further children
    /// at MainMax.
    /// </summary>
    private IEnumerable<(Control, double)> Stacked()
    {
        var main = Main;
        var aside = Aside;
        if (AsideFirstWhenStacked)
        {
            if (aside != null)
            {
                yield return (aside, StackedAsideMaxWidth);
            }

            if (main != null)
            {
                yield return (main, MainMax);
            }
        }
        else
        {
            if (main != null)
            {
                yield return (main, MainMax);
            }

            if (aside != null)
            {
                yield return (aside, StackedAsideMaxWidth);
            }
        }

        foreach (var other in Children.Skip(2))
        {
            yield return (other, MainMax);
        }
    }
}
