using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace EldeVex.DesignSystem;

/// <summary>Общее у полосы-уведомления и врезки: текст и иконка в цвете тона.</summary>
public abstract class TonedNotice : TemplatedControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<TonedNotice, string?>(nameof(Text));

    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<TonedNotice, Geometry?>(nameof(Icon));

    public static readonly StyledProperty<IBrush?> ToneProperty =
        AvaloniaProperty.Register<TonedNotice, IBrush?>(nameof(Tone));

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public Geometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public IBrush? Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }
}

/// <summary>
/// Полоса-уведомление над страницей: иконка в цвете тона, текст с пояснением <see cref="Detail"/>
/// и справа — кнопки <see cref="Actions"/>.
/// </summary>
public sealed class NoticeBand : TonedNotice
{
    public static readonly StyledProperty<string?> DetailProperty =
        AvaloniaProperty.Register<NoticeBand, string?>(nameof(Detail));

    public static readonly StyledProperty<object?> ActionsProperty =
        AvaloniaProperty.Register<NoticeBand, object?>(nameof(Actions));

    public string? Detail
    {
        get => GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }
}

/// <summary>Врезка-примечание: иконка в цвете тона и текст на подложке.</summary>
public sealed class CalloutNote : TonedNotice
{
}

/// <summary>
/// Строчное сообщение о ходе действия. Пустое <see cref="Message"/> прячет его; псевдоклассы
/// <c>:error</c>, <c>:pending</c> (со спиннером) и <c>:retryable</c> следуют одноимённым свойствам.
/// </summary>
public sealed class InlineNotice : TemplatedControl
{
    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<InlineNotice, string?>(nameof(Message));

    public static readonly StyledProperty<bool> IsErrorProperty =
        AvaloniaProperty.Register<InlineNotice, bool>(nameof(IsError));

    public static readonly StyledProperty<bool> IsPendingProperty =
        AvaloniaProperty.Register<InlineNotice, bool>(nameof(IsPending));

    public static readonly StyledProperty<bool> RetryableProperty =
        AvaloniaProperty.Register<InlineNotice, bool>(nameof(Retryable));

    static InlineNotice()
    {
        IsErrorProperty.Changed.AddClassHandler<InlineNotice>((n, _) => n.PseudoClasses.Set(":error", n.IsError));
        IsPendingProperty.Changed.AddClassHandler<InlineNotice>((n, _) => n.PseudoClasses.Set(":pending", n.IsPending));
        RetryableProperty.Changed.AddClassHandler<InlineNotice>((n, _) => n.PseudoClasses.Set(":retryable", n.Retryable));
    }

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool IsError
    {
        get => GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public bool IsPending
    {
        get => GetValue(IsPendingProperty);
        set => SetValue(IsPendingProperty, value);
    }

    public bool Retryable
    {
        get => GetValue(RetryableProperty);
        set => SetValue(RetryableProperty, value);
    }
}

/// <summary>Пустое состояние: крупная иконка, заголовок и пояснение по центру.</summary>
public sealed class EmptyState : TemplatedControl
{
    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<EmptyState, Geometry?>(nameof(Icon));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<EmptyState, string?>(nameof(Title));

    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<EmptyState, string?>(nameof(Message));

    public Geometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }
}

/// <summary>Вращающийся индикатор ожидания цвета <see cref="Brush"/>.</summary>
public sealed class Spinner : TemplatedControl
{
    public static readonly StyledProperty<IBrush?> BrushProperty =
        AvaloniaProperty.Register<Spinner, IBrush?>(nameof(Brush));

    public IBrush? Brush
    {
        get => GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }
}

/// <summary>
/// Счётчик-кружок. Показывает <see cref="Count"/>; с <see cref="Multiplier"/> — как множитель «×2».
/// </summary>
public sealed class CountBadge : TemplatedControl
{
    public static readonly StyledProperty<int> CountProperty =
        AvaloniaProperty.Register<CountBadge, int>(nameof(Count));

    public static readonly StyledProperty<bool> MultiplierProperty =
        AvaloniaProperty.Register<CountBadge, bool>(nameof(Multiplier));

    public static readonly DirectProperty<CountBadge, string> TextProperty =
        AvaloniaProperty.RegisterDirect<CountBadge, string>(nameof(Text), badge => badge.Text);

    private string _text = "0";

    static CountBadge()
    {
        CountProperty.Changed.AddClassHandler<CountBadge>((badge, _) => badge.UpdateText());
        MultiplierProperty.Changed.AddClassHandler<CountBadge>((badge, _) => badge.UpdateText());
    }

    public int Count
    {
        get => GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public bool Multiplier
    {
        get => GetValue(MultiplierProperty);
        set => SetValue(MultiplierProperty, value);
    }

    /// <summary>Текст кружка: «7» или «×7».</summary>
    public string Text
    {
        get => _text;
        private set => SetAndRaise(TextProperty, ref _text, value);
    }

    private void UpdateText()
    {
        string number = Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Text = Multiplier ? "×" + number : number;
    }
}
