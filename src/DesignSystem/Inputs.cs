using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace EldeVex.DesignSystem;

/// <summary>Вид <see cref="AppButton"/>.</summary>
public enum AppButtonVariant
{
    Default,
    Primary,
}

/// <summary>Кнопка приложения: обычная или главная (<see cref="AppButtonVariant.Primary"/> даёт класс <c>primary</c>).</summary>
public sealed class AppButton : Button
{
    public static readonly StyledProperty<AppButtonVariant> VariantProperty =
        AvaloniaProperty.Register<AppButton, AppButtonVariant>(nameof(Variant));

    static AppButton()
    {
        VariantProperty.Changed.AddClassHandler<AppButton>((button, _) =>
            button.Classes.Set("primary", button.Variant == AppButtonVariant.Primary));
    }

    // Looks and global classes are those of Button.
    protected override Type StyleKeyOverride => typeof(Button);

    public AppButtonVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }
}

/// <summary>Поле формы: подпись сверху, поле ввода, под ним подсказка или (вместо неё) ошибка.</summary>
public sealed class FormField : ContentControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Label));

    public static readonly StyledProperty<string?> HelperProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Helper));

    public static readonly StyledProperty<string?> ErrorProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Error));

    static FormField()
    {
        ErrorProperty.Changed.AddClassHandler<FormField>((field, _) =>
            field.PseudoClasses.Set(":error", !string.IsNullOrEmpty(field.Error)));
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? Helper
    {
        get => GetValue(HelperProperty);
        set => SetValue(HelperProperty, value);
    }

    public string? Error
    {
        get => GetValue(ErrorProperty);
        set => SetValue(ErrorProperty, value);
    }
}

/// <summary>Поле поиска с иконкой лупы. <see cref="Text"/> по умолчанию привязывается в обе стороны.</summary>
public sealed class SearchField : TemplatedControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<SearchField, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> PlaceholderProperty =
        AvaloniaProperty.Register<SearchField, string?>(nameof(Placeholder));

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? Placeholder
    {
        get => GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }
}

/// <summary>Степпер количества: «−», число, «+».</summary>
public sealed class QuantityStepper : TemplatedControl
{
    public static readonly StyledProperty<int> QuantityProperty =
        AvaloniaProperty.Register<QuantityStepper, int>(nameof(Quantity));

    public static readonly StyledProperty<ICommand?> MinusCommandProperty =
        AvaloniaProperty.Register<QuantityStepper, ICommand?>(nameof(MinusCommand));

    public static readonly StyledProperty<ICommand?> PlusCommandProperty =
        AvaloniaProperty.Register<QuantityStepper, ICommand?>(nameof(PlusCommand));

    public int Quantity
    {
        get => GetValue(QuantityProperty);
        set => SetValue(QuantityProperty, value);
    }

    public ICommand? MinusCommand
    {
        get => GetValue(MinusCommandProperty);
        set => SetValue(MinusCommandProperty, value);
    }

    public ICommand? PlusCommand
    {
        get => GetValue(PlusCommandProperty);
        set => SetValue(PlusCommandProperty, value);
    }
}
