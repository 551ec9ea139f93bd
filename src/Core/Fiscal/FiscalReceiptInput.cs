using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// FR ga beriladigan butun chekning ma'lumotlari.
/// </summary>
public sealed record FiscalReceiptInput
{
    /// <summary>
    /// Members marked required must be set in every object initializer or compilation fails; the
    /// others take the defaults shown. Record equality compares Lines by reference, so two inputs
    /// with equal but separate line lists are not equal.
    /// </summary>
    public required string ExternalId { get; init; }

    public string OperationType { get; init; } = "INCOME";

    public required string LocalDate { get; init; }
    public required string TaxType { get; init; }

    public required string DefaultVatCode { get; init; }
    public required string DefaultCommodity { get; init; }

    public string ReceiptFooter { get; init; } = string.Empty;

    public int? OrderNumber { get; init; }

    public string? Place { get; init; }
    public string? Waiter { get; init; }

    /// <summary>Tovarlar.</summary>
    public required IReadOnlyList<FiscalReceiptLine> Lines { get; init; }

    /// <summary>Jami chegirma foizi (0 — chegirmasiz).</summary>
    public int DiscountPercent { get; init; }

    /// <summary>To'lanadigan jami (kopek).</summary>
    public required long Payable { get; init; }

    /// <summary><c>PAYMENT_HARD_CASH</c> / <c>PAYMENT_HARD_CARD</c>.</summary>
    public required string Method { get; init; }

    /// <summary>Aralash usulda naqd ulushi (kopek).</summary>
    public long CashPart { get; init; }

    /// <summary>Mijoz bergan summa (kopek). <c>null</c> — aniqlanmagan.</summary>
    public long? Received { get; init; }

    public bool DrawerOnFr { get; init; }
}
