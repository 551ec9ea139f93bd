using System;
using System.Collections.Generic;
using System.Linq;

namespace EldeVex.Core.Printing;

/// <summary>Plain description of a receipt, ready for the printer renderer.</summary>
public sealed record ReceiptOrder(
    string? Id, int Number, string TableNumber, string Zone, string Source,
    string? ClientPhone, string? DeliveryAddress, string? Comment,
    IReadOnlyList<ReceiptItem> Items, decimal Subtotal, decimal Discount, decimal Total,
    string? WaiterName = null)
{
    /// <summary>
    /// Subtotal, Discount and Total are copied unchanged.
    /// </summary>
    public ReceiptOrder WithItems(IReadOnlyList<ReceiptItem> items) => this with { Items = items };
}

/// <summary>
/// DeltaKey example: DishId "d1", Modifiers ["b","a"], Comment " no salt " gives "d1|a,b|no salt".
/// Modifier order, surrounding spaces and a null versus empty comment don't change the key.
/// </summary>
public sealed record ReceiptItem(string? DishId, string Name, int Quantity, decimal Price,
    decimal Total, string? Comment, string SectionName, IReadOnlyList<string> Modifiers,
    decimal ModifiersPrice = 0, decimal? BasePrice = null, string? ItemId = null,
    bool FromWaiter = false)
{
    /// <summary>Line identity within an order. Id is not part of it: a revised order
    /// rewrites lines, ids are not stable, and print marks carry no ids.</summary>
    public string DeltaKey => $"{DishId ?? Name}" +
        $"|{string.Join(",", Modifiers.OrderBy(m => m, StringComparer.Ordinal))}" +
        $"|{Comment?.Trim() ?? string.Empty}";

    /// <summary>
    /// Total is copied as is, not recomputed from the new quantity.
    /// </summary>
    public ReceiptItem WithQuantity(int quantity) => this with { Quantity = quantity };
}

/// <summary>A single printable line. Renderers lay these out — keep rendering out of here.</summary>
internal sealed class ReceiptLine
{
    public string Left { get; init; } = string.Empty;
    public string? Right { get; init; }
    public ReceiptAlign Align { get; init; }
    public bool Bold { get; init; }
    public double Scale { get; init; } = 1;
    /// <summary>
    /// The default Scale of 1 is not big.
    /// </summary>
    public bool IsBig => Scale >= 1.5;

    /// <summary>Thin rule between sections — renderer decides how a rule looks in its font.</summary>
    public bool IsDivider { get; init; }

    public static ReceiptLine Divider() => new() { IsDivider = true };
}
