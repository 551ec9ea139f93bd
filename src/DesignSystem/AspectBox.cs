using System;
using Avalonia;
using Avalonia.Controls;

namespace EldeVex.DesignSystem;

/// <summary>
/// Декоратор с фиксированным отношением ширина/высота: ширину получает от родителя,
/// высота следует из отношения. Единственный ребёнок занимает всю область.
/// </summary>
public sealed class AspectBox : Decorator
{
    /// <summary>Отношение ширина/высота (1 = квадрат, 0.5 = два к одному в высоту). По умолчанию 1.</summary>
    public static readonly StyledProperty<double> RatioProperty =
        AvaloniaProperty.Register<AspectBox, double>(nameof(Ratio), 1.0);

    static AspectBox()
    {
        AffectsMeasure<AspectBox>(RatioProperty);
    }

    public double Ratio
    {
        get => GetValue(RatioProperty);
        set => SetValue(RatioProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // A zero or negative ratio falls back to 1, so the height never comes from dividing by
        // zero or by a negative number.
        double ratio = Ratio > 0 ? Ratio : 1.0;
        Thickness pad = Padding;

        // Без конечной ширины (родитель со скроллом) ребёнок измеряется по своему размеру.
        double innerWidth = double.IsFinite(availableSize.Width)
            ? Math.Max(0, availableSize.Width - pad.Left - pad.Right)
            : 0;

        // The child is first measured unbounded to get its natural width, then measured again at
        // the ratio size.
        if (innerWidth <= 0 && Child is not null)
        {
            Child.Measure(availableSize);
            innerWidth = Child.DesiredSize.Width;
        }

        // Width 300 with ratio 1.5 gives height 200.
        double innerHeight = innerWidth / ratio;
        Child?.Measure(new Size(innerWidth, innerHeight));
        return new Size(innerWidth + pad.Left + pad.Right, innerHeight + pad.Top + pad.Bottom);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double ratio = Ratio > 0 ? Ratio : 1.0;
        Thickness pad = Padding;

        double innerWidth = Math.Max(0, finalSize.Width - pad.Left - pad.Right);
        double innerHeight = innerWidth / ratio;
        Child?.Arrange(new Rect(pad.Left, pad.Top, innerWidth, innerHeight));

        // The height comes from the ratio, not from finalSize.Height.
        return new Size(finalSize.Width, innerHeight + pad.Top + pad.Bottom);
    }
}
