using System.Diagnostics.CodeAnalysis;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Everything the fiscal step needs to know about one in-flight cash sale, frozen at the moment
/// it is taken.
/// </summary>
public sealed record FiscalSale
{
    /// <summary>The pay key of the sale.</summary>
    public required string PayKey { get; init; }
    /// <summary>
    /// Only PayKey is required; these may stay null. Init-only members mean a taken sale changes
    /// only by copying it with a with-expression.
    /// </summary>
    public string? TableId { get; init; }
    public string? OrderId { get; init; }
    public FiscalReceiptOutcome.Receipt? Receipt { get; init; }
    /// <summary>The cashier named on the receipt.</summary>
    public string Cashier { get; init; }
    /// <summary>Whether the fiscal step may be skipped for this sale.</summary>
    public bool CanSkip { get; init; }
    /// <summary>Whether a card part of the bill has already been charged.</summary>
    public bool CardCharged { get; init; }
    /// <summary>The shift this sale is keyed to.</summary>
    public string? ShiftId { get; init; }
    /// <summary>The drawer count the till should expect after this sale's cash lands, or null
    /// when it is not known.</summary>
    public long? ExpectedCash { get; init; }
    /// <summary>The bill exactly as the system paid it off, captured at charge time.</summary>
    public string? PayJson { get; init; }
}
