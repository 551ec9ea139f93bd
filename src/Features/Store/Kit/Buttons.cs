/*
 * Defines templated row controls: two Button subclasses carrying extra display properties, and a
 * ToggleRow whose checked state binds two-way by default. ChoiceRow mirrors IsSelected into a
 * :selected pseudo-class for styles to target.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;

namespace EldeVex.Features.Store.Kit;

/// <summary>Гроссбух-строка: кнопка с произвольным контентом.</summary>
public class LedgerButton : Button
{
    /// <summary>Шеврон справа.</summary>
    public static readonly StyledProperty<bool> ShowChevronProperty =
        AvaloniaProperty.Register<LedgerButton, bool>(nameof(ShowChevron), true);

    /// <summary>
    /// Without this override a Button subclass would be styled with Button's theme; returning its
    /// own type lets a LedgerButton theme apply.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(LedgerButton);

    public bool ShowChevron
    {
        get { return GetValue(ShowChevronProperty); }
        set { SetValue(ShowChevronProperty, value); }
    }
}

/// <summary>Выбор из набора (тип выдачи): иконка + заголовок + описание + отметка. Выбранная строка
/// получает псевдокласс <c>:selected</c> через <see cref="IsSelected"/>.</summary>
public class ChoiceRow : Button
{
    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<ChoiceRow, Geometry?>(nameof(Icon));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<ChoiceRow, string?>(nameof(Title));

    public static readonly StyledProperty<string?> CaptionProperty =
        AvaloniaProperty.Register<ChoiceRow, string?>(nameof(Caption));

    /// <summary>
    /// Drives the :selected pseudo-class through the static constructor's handler; setting the same
    /// value again raises no change.
    /// </summary>
    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<ChoiceRow, bool>(nameof(IsSelected));

    /// <summary>
    /// The class handler runs on every IsSelected change, keeping :selected in step; with the
    /// default false nothing needs setting at construction.
    /// </summary>
    static ChoiceRow()
    {
        IsSelectedProperty.Changed.AddClassHandler<ChoiceRow>((row, _) =>
            row.PseudoClasses.Set(":selected", row.IsSelected));
    }

    /// <summary>
    /// As in LedgerButton, makes ChoiceRow styles resolve by its own type rather than Button's.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ChoiceRow);

    public Geometry? Icon
    {
        get { return GetValue(IconProperty); }
        set { SetValue(IconProperty, value); }
    }

    public string? Title
    {
        get { return GetValue(TitleProperty); }
        set { SetValue(TitleProperty, value); }
    }

    public string? Caption
    {
        get { return GetValue(CaptionProperty); }
        set { SetValue(CaptionProperty, value); }
    }

    public bool IsSelected
    {
        get { return GetValue(IsSelectedProperty); }
        set { SetValue(IsSelectedProperty, value); }
    }
}

/// <summary>Ряд-тумблер: текст + подпись + переключатель.</summary>
public class ToggleRow : TemplatedControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<ToggleRow, string?>(nameof(Title));

    public static readonly StyledProperty<string?> CaptionProperty =
        AvaloniaProperty.Register<ToggleRow, string?>(nameof(Caption));

    /// <summary>
    /// The TwoWay default lets a plain markup binding push changes made by the control back to the
    /// source without specifying Mode.
    /// </summary>
    public static readonly StyledProperty<bool> IsCheckedProperty =
        AvaloniaProperty.Register<ToggleRow, bool>(nameof(IsChecked), defaultBindingMode: BindingMode.TwoWay);

    public string? Title
    {
        get { return GetValue(TitleProperty); }
        set { SetValue(TitleProperty, value); }
    }

    public string? Caption
    {
        get { return GetValue(CaptionProperty); }
        set { SetValue(CaptionProperty, value); }
    }

    public bool IsChecked
    {
        get { return GetValue(IsCheckedProperty); }
        set { SetValue(IsCheckedProperty, value); }
    }
}
