/*
 * Turns one purchase order item into display strings: its name, a quantity line made of quantity,
 * unit and unit price, and a formatted line total.
 */
using Avalonia.Controls;
using Avalonia.Media;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;
using EldeVex.Features.Shift;

namespace EldeVex.Features.Store;

public sealed class PurchaseItemRow
{
    public PurchaseItemRow(PurchaseOrderItemDto item)
    {
        Name = item.Name;
        QuantityFormatted =
            $"{StoreFormat.Qty(item.Quantity)} {item.Unit} × {Money.RubFromKopecks(item.Price)}";
        // The line total is read from the item itself and is not recomputed from quantity and
        // price.
        TotalFormatted = Money.RubFromKopecks(item.LineTotal);
    }

    public string Name { get; }
    public string QuantityFormatted { get; }
    public string TotalFormatted { get; }
}
