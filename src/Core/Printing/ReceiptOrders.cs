/*
 * Converts server order DTOs, kitchen ticket DTOs and locally built order lines into the
 * ReceiptOrder and ReceiptItem records that ReceiptContent prints. FromTicket reuses FromServer
 * and only adds the waiter name. FromLocal computes subtotal, cashier discount and total itself
 * rather than reading them from a DTO.
 */
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

public static class ReceiptOrders
{
    /// <summary>
    /// An empty item Id becomes null. Null Modifiers give an empty name list and a modifier sum of
    /// zero, and a modifier with a null price counts as 0. The last argument is true when the item
    /// has a waiter batch id.
    /// </summary>
    public static ReceiptOrder FromServer(OrderDto dto)
    {
        var items = new List<ReceiptItem>(dto.Items.Count);
        foreach (OrderItemDto item in dto.Items)
        {
            items.Add(new ReceiptItem(
                item.DishId,
                item.Name,
                item.Quantity,
                item.Price,
                item.Total,
                item.Comment,
                SectionName(item.SectionName, item.Section),
                item.Modifiers?.Select(m => m.Name).ToList() ?? new List<string>(),
                item.Modifiers?.Sum(m => m.Price ?? 0) ?? 0m,
                null,
                item.Id.Length == 0 ? null : item.Id,
                item.WaiterBatchId is not null));
        }

        return new ReceiptOrder(
            dto.Id,
            dto.Number,
            dto.TableNumber,
            dto.Zone,
            dto.Source.Length == 0 ? "cash" : dto.Source,
            dto.ClientPhone,
            dto.DeliveryAddress,
            dto.Comment,
            items,
            dto.Subtotal,
            dto.Discount,
            dto.Total);
    }

    /// <summary>
    /// Replaces only the waiter name on the mapped record; a blank name becomes null, and any other
    /// name is trimmed.
    /// </summary>
    public static ReceiptOrder FromTicket(KitchenTicketDto ticket) =>
        FromServer(ticket.Order) with
        {
            WaiterName = string.IsNullOrWhiteSpace(ticket.WaiterName)
                ? null
                : ticket.WaiterName.Trim(),
        };

    public static ReceiptOrder FromLocal(
        string? id,
        int number,
        string tableNumber,
        string zone,
        string? clientPhone,
        string? deliveryAddress,
        string comment,
        IReadOnlyList<OrderLine> lines,
        int discountPercent = 0)
    {
        var items = new List<ReceiptItem>(lines.Count);
        // The subtotal is the sum of each line's Subtotal.
        decimal subtotal = 0m;
        foreach (OrderLine line in lines)
        {
            subtotal += line.Subtotal;
            items.Add(new ReceiptItem(
                line.DishId,
                line.Name,
                line.Quantity,
                line.UnitPrice,
                line.Subtotal,
                line.Comment,
                line.SectionName,
                line.Modifiers.Select(m => m.Name).ToList(),
                line.Modifiers.Sum(m => m.Price)));
        }

        // The total is the subtotal minus the discount that CashierDiscount derives from the
        // percent, and the source is always "cash".
        decimal discount = MenuDiscounts.CashierDiscount(subtotal, discountPercent);
        return new ReceiptOrder(
            id,
            number,
            tableNumber,
            zone,
            "cash",
            clientPhone,
            deliveryAddress,
            comment,
            items,
            subtotal,
            discount,
            subtotal - discount);
    }

    /// <summary>
    /// A non-blank explicit name wins and is trimmed. Otherwise the legacy value is matched
    /// case-insensitively: "KITCHEN" gives "Кухня", "bar" gives "Бар", and anything else, including
    /// null, gives null.
    /// </summary>
    public static string? SectionName(string? explicitName, string? legacy)
    {
        if (!string.IsNullOrWhiteSpace(explicitName))
        {
            return explicitName.Trim();
        }

        return legacy?.ToLowerInvariant() switch
        {
            "kitchen" => "Кухня",
            "bar" => "Бар",
            _ => null,
        };
    }
}
