using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace EldeVex.DesignSystem;

/// <summary>Тон суммы: обычный, отрицательный (красный) или приглушённый.</summary>
public enum AmountTone
{
    Default,
    Negative,
    Muted,
}

/// <summary>
/// Гроссбух: дети стопкой сверху вниз, между ними — волосяная линия цвета <c>Line</c>,
/// отступающая слева на <see cref="SeparatorInset"/>. Годится и как ItemsPanel.
/// </summary>
public sealed class LedgerPanel : Panel
{
    public static readonly StyledProperty<double> SeparatorInsetProperty =
        AvaloniaProperty.Register<LedgerPanel, double>(nameof(SeparatorInset));

    // Panel.Render is sealed, so the lines are drawn by one extra visual kept above the rows.
    private readonly Separators _separators;

    static LedgerPanel()
    {
        AffectsArrange<LedgerPanel>(SeparatorInsetProperty);
    }

    public LedgerPanel()
    {
        _separators = new Separators(this);
        VisualChildren.Add(_separators);
    }

    public double SeparatorInset
    {
        get => GetValue(SeparatorInsetProperty);
        set => SetValue(SeparatorInsetProperty, value);
    }

    protected override void ChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        base.ChildrenChanged(sender, e);

        // Whatever the change did to the visuals, the line layer ends up last, over the rows.
        if (VisualChildren.Count == 0 || VisualChildren[^1] != _separators)
        {
            VisualChildren.Remove(_separators);
            VisualChildren.Add(_separators);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0;
        double height = 0;
        foreach (Control child in Children)
        {
            child.Measure(availableSize.WithHeight(double.PositiveInfinity));
            if (child.IsVisible)
            {
                width = Math.Max(width, child.DesiredSize.Width);
                height += child.DesiredSize.Height;
            }
        }

        _separators.Measure(availableSize);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        foreach (Control child in Children)
        {
            // Hidden children take no row and get no line.
            double h = child.IsVisible ? child.DesiredSize.Height : 0;
            child.Arrange(new Rect(0, y, finalSize.Width, h));
            y += h;
        }

        _separators.Arrange(new Rect(finalSize));
        _separators.InvalidateVisual();
        return finalSize;
    }

    private sealed class Separators : Control
    {
        private readonly LedgerPanel _panel;

        public Separators(LedgerPanel panel)
        {
            _panel = panel;
            IsHitTestVisible = false;
            // The line colour follows the theme.
            ActualThemeVariantChanged += (_, _) => InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            if (!this.TryFindResource("Line", ActualThemeVariant, out object? found) || found is not IBrush brush)
            {
                return;
            }

            // A line above every visible row but the first, one pixel high, from the inset to the right edge.
            double x = Math.Min(_panel.SeparatorInset, Bounds.Width);
            bool first = true;
            foreach (Control child in _panel.Children)
            {
                if (!child.IsVisible)
                {
                    continue;
                }

                if (!first)
                {
                    context.FillRectangle(brush, new Rect(x, child.Bounds.Top - 0.5, Bounds.Width - x, 1));
                }

                first = false;
            }
        }
    }
}

/// <summary>Раздел страницы: заголовок, справа от него пометка, ниже — содержимое.</summary>
public sealed class Block : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<Block, string?>(nameof(Title));

    public static readonly StyledProperty<string?> NoteProperty =
        AvaloniaProperty.Register<Block, string?>(nameof(Note));

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Note
    {
        get => GetValue(NoteProperty);
        set => SetValue(NoteProperty, value);
    }
}

/// <summary>
/// Строка счёта: название с пояснением слева, сумма справа. <see cref="IsTotal"/> делает строку
/// итоговой (псевдокласс <c>:total</c>), <see cref="Tone"/> — отрицательной (<c>:negative</c>)
/// или приглушённой (<c>:muted</c>).
/// </summary>
public sealed class BillLine : TemplatedControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<BillLine, string?>(nameof(Label));

    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<BillLine, string?>(nameof(Value));

    public static readonly StyledProperty<string?> DetailProperty =
        AvaloniaProperty.Register<BillLine, string?>(nameof(Detail));

    public static readonly StyledProperty<bool> IsTotalProperty =
        AvaloniaProperty.Register<BillLine, bool>(nameof(IsTotal));

    public static readonly StyledProperty<AmountTone> ToneProperty =
        AvaloniaProperty.Register<BillLine, AmountTone>(nameof(Tone));

    static BillLine()
    {
        IsTotalProperty.Changed.AddClassHandler<BillLine>((line, _) => line.PseudoClasses.Set(":total", line.IsTotal));
        ToneProperty.Changed.AddClassHandler<BillLine>((line, _) => SetTone(line.PseudoClasses, line.Tone));
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string? Detail
    {
        get => GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public bool IsTotal
    {
        get => GetValue(IsTotalProperty);
        set => SetValue(IsTotalProperty, value);
    }

    public AmountTone Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    /// <summary>Тон суммы как псевдокласс: <c>:negative</c> или <c>:muted</c>, для Default — никакого.</summary>
    internal static void SetTone(IPseudoClasses classes, AmountTone tone)
    {
        classes.Set(":negative", tone == AmountTone.Negative);
        classes.Set(":muted", tone == AmountTone.Muted);
    }
}

/// <summary>Пунктирная черта счёта перед итогом.</summary>
public sealed class BillRule : TemplatedControl
{
}

/// <summary>Волосяная линия цвета <c>Line</c> во всю ширину.</summary>
public sealed class Hairline : TemplatedControl
{
}

/// <summary>Строка сведений: подпись слева, значение справа.</summary>
public sealed class FactRow : TemplatedControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<FactRow, string?>(nameof(Label));

    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<FactRow, string?>(nameof(Value));

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}

/// <summary>
/// Денежная строка: цветная точка <see cref="Dot"/> (если задана), заголовок с подписью, сумма
/// справа в тоне <see cref="AmountTone"/>.
/// </summary>
public sealed class MoneyRow : TemplatedControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<MoneyRow, string?>(nameof(Title));

    public static readonly StyledProperty<string?> CaptionProperty =
        AvaloniaProperty.Register<MoneyRow, string?>(nameof(Caption));

    public static readonly StyledProperty<string?> AmountProperty =
        AvaloniaProperty.Register<MoneyRow, string?>(nameof(Amount));

    public static readonly StyledProperty<IBrush?> DotProperty =
        AvaloniaProperty.Register<MoneyRow, IBrush?>(nameof(Dot));

    public static readonly StyledProperty<AmountTone> AmountToneProperty =
        AvaloniaProperty.Register<MoneyRow, AmountTone>(nameof(AmountTone));

    static MoneyRow()
    {
        AmountToneProperty.Changed.AddClassHandler<MoneyRow>((row, _) => BillLine.SetTone(row.PseudoClasses, row.AmountTone));
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Caption
    {
        get => GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public string? Amount
    {
        get => GetValue(AmountProperty);
        set => SetValue(AmountProperty, value);
    }

    public IBrush? Dot
    {
        get => GetValue(DotProperty);
        set => SetValue(DotProperty, value);
    }

    public AmountTone AmountTone
    {
        get => GetValue(AmountToneProperty);
        set => SetValue(AmountToneProperty, value);
    }
}

/// <summary>Строка-ссылка: иконка, заголовок и (по умолчанию) шеврон справа.</summary>
public sealed class LinkRow : Button
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<LinkRow, string?>(nameof(Title));

    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<LinkRow, Geometry?>(nameof(Icon));

    public static readonly StyledProperty<bool> ShowChevronProperty =
        AvaloniaProperty.Register<LinkRow, bool>(nameof(ShowChevron), true);

    protected override Type StyleKeyOverride => typeof(LinkRow);

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public Geometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool ShowChevron
    {
        get => GetValue(ShowChevronProperty);
        set => SetValue(ShowChevronProperty, value);
    }
}
