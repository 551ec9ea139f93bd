/*
 * Shows an order status as a rounded border holding one text block. The text is the status title
 * and its colour comes from a resource picked by the parsed status. A class handler registered
 * once in the static constructor reruns Update whenever Status changes. The constructor also calls
 * Update, so a badge with no status still gets a title and a colour. Background and foreground are
 * bound to resource observables, so they follow resource changes without calling Update.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using EldeVex.Core.Models;

namespace EldeVex.Features.Orders.Controls;

/// <summary>
/// Плашка статуса заказа: <see cref="Status"/> — строка бэкенда, текст — <see cref="OrderStatuses.BadgeTitle"/>,
/// цвет текста — по статусу.
/// </summary>
public sealed class OrderStatusBadge : Border
{
    public static readonly StyledProperty<string?> StatusProperty =
        AvaloniaProperty.Register<OrderStatusBadge, string?>(nameof(Status));

    private readonly TextBlock _text = new() { FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };

    static OrderStatusBadge()
    {
        // Registered once per type, this handler runs for whichever badge instance had its Status
        // changed.
        StatusProperty.Changed.AddClassHandler<OrderStatusBadge>((badge, _) => badge.Update());
    }

    public OrderStatusBadge()
    {
        _text.Classes.Add("footnote");
        Child = _text;
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(8, 2);
        // Bound rather than read once, so the background follows changes to the FillSubtle
        // resource.
        Bind(BackgroundProperty, this.GetResourceObservable("FillSubtle"));
        Update();
    }

    public string? Status
    {
        get => GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    private void Update()
    {
        _text.Text = OrderStatuses.BadgeTitle(Status);
        // Ready and Completed share the Success tone; any other parsed value falls to InkSoft.
        var tone = OrderStatuses.Parse(Status) switch
        {
            OrderStatus.New => "Accent",
            OrderStatus.InProgress => "Warning",
            OrderStatus.Ready or OrderStatus.Completed => "Success",
            OrderStatus.Cancelled => "Danger",
            _ => "InkSoft"
        };
        // Every Update binds the foreground again, to the resource key chosen for the current
        // status.
        _text.Bind(TextBlock.ForegroundProperty, _text.GetResourceObservable(tone));
    }
}
