/*
 * Builds one list row for an order. The constructor computes all display strings once from the
 * DTO, while Id, Status, IsCancelled and PaidFromApp read through to the kept Order. Title,
 * Subtitle and Details each describe the place differently: Title uses PlaceOf, while Subtitle
 * uses its own table check.
 */
using System.Collections.Generic;
using System.Globalization;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Features.Orders;

public sealed class OrderRowViewModel
{
    /// <summary>
    /// Fixed culture so the short month names do not depend on the machine's culture.
    /// </summary>
    private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

    public OrderRowViewModel(OrderDto order)
    {
        Order = order;
        NumberFormatted = $"#{order.Number}";
        TotalFormatted = Money.Rub(order.Total);
        Subtitle = BuildSubtitle(order);
        CreatedAtFormatted = order.CreatedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm", RuCulture);
        // Combines PlaceOf with the item count, e.g. "Стол 21 · 2" followed by the Plural.Pick
        // form for 2.
        Title = $"{PlaceOf(order)} · {order.Items.Count} {Plural.Pick(order.Items.Count, "позиция", "позиции", "позиций")}";
        Details = BuildDetails(order);
    }

    /// <summary>Заголовок строки: место заказа и число позиций.</summary>
    public string Title { get; }

    /// <summary>Одна серая строка под заголовком: когда создан и телефон, если есть.</summary>
    public string Details { get; }

    public OrderDto Order { get; }
    public string Id => Order.Id;
    public string Status => Order.Status;
    public bool IsCancelled => OrderStatuses.IsCancelled(Status);

    public bool PaidFromApp => Order.PaidFromApp;

    /// <summary>
    /// «Стол 21» / «Вынос 7» / «Доставка» / «Приложение» / «QR-меню» / «Без стола».
    /// </summary>
    private static string PlaceOf(OrderDto order)
    {
        // A table is shown only when Zone is also set, unlike BuildSubtitle, which labels a null
        // zone as a table. With table "21" and a null zone, the method falls through to the
        // delivery and source checks.
        if (!string.IsNullOrWhiteSpace(order.TableNumber) && order.Zone != null)
        {
            var zone = string.Equals(order.Zone, "takeaway", System.StringComparison.OrdinalIgnoreCase) ? "Вынос" : "Стол";
            return $"{zone} {order.TableNumber}";
        }

        if (!string.IsNullOrWhiteSpace(order.DeliveryAddress))
        {
            return "Доставка";
        }

        // Без стола и без адреса: источник назван по-человечески, прочее — «Без стола».
        return order.Source.Trim().ToUpperInvariant() switch
        {
            "APP" or "MOBILE" => "Приложение",
            "QR" => "QR-меню",
            _ => "Без стола"
        };
    }

    /// <summary>Одна строка-подсказка: время создания и телефон — только если есть.</summary>
    private static string BuildDetails(OrderDto order)
    {
        // Uses RuFormat rather than the pattern behind CreatedAtFormatted, so the two date texts
        // can differ.
        var created = RuFormat.DateTime(order.CreatedAt);
        return string.IsNullOrWhiteSpace(order.ClientPhone) ? created : $"{created} · {order.ClientPhone}";
    }

    /// <summary>Место, телефон и число позиций через точку.</summary>
    private static string BuildSubtitle(OrderDto order)
    {
        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(order.TableNumber))
        {
            var zone = string.Equals(order.Zone, "takeaway", System.StringComparison.OrdinalIgnoreCase) ? "Вынос" : "Стол";
            parts.Add($"{zone} {order.TableNumber}");
        }

        if (!string.IsNullOrWhiteSpace(order.ClientPhone))
        {
            parts.Add(order.ClientPhone);
        }

        // The item count is always appended, so the subtitle is never empty, even with no table or
        // phone.
        parts.Add($"{order.Items.Count} поз.");
        return string.Join(" · ", parts);
    }

    public string NumberFormatted { get; }
    public string TotalFormatted { get; }
    public string Subtitle { get; }
    public string CreatedAtFormatted { get; }
}
