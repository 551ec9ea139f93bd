using System.Collections.Generic;
using Avalonia.Data.Converters;
using EldeVex.Core.Formatting;
using EldeVex.Core.Services;

namespace EldeVex.Features.Payment;

/// <summary>
/// Конвертеры строки чека на экране оплаты: подробность строки и её сумма.
/// </summary>
public static class PaymentBill
{
    /// <summary>
    /// Подробность строки: раскладка «количество × цена», если количество
    /// больше одного, и модификаторы. Без них — <c>null</c>.
    /// </summary>
    public static readonly IValueConverter LineDetail = new FuncValueConverter<OrderLine?, string?>(line =>
    {
        if (line is null)
            return null;

        var parts = new List<string>(2);
        // A quantity of 1 shows no breakdown. Non-breaking spaces keep "2 × 150" on one line.
        if (line.Quantity > 1)
            parts.Add($"{line.Quantity}\u00A0×\u00A0{Money.Rub(line.UnitPrice)}");
        if (line.HasModifiers)
            parts.Add(line.ModifiersText);

        // With neither part the line shows no detail row.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    });

    /// <summary>Сумма строки.</summary>
    public static readonly IValueConverter LineAmount = new FuncValueConverter<OrderLine?, string>(
        line => line is null ? string.Empty : Money.Rub(line.Subtotal));
}
