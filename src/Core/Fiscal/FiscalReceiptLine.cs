using EldeVex.Core.Models;
using EldeVex.Core.Formatting;

namespace EldeVex.Core.Fiscal;

/// <summary>Строка фискального чека по позиции.</summary>
public sealed record FiscalReceiptLine
{
    public required string Name { get; init; }
    /// <summary>
    /// This defaults to an empty list, so a line built without modifiers needs no null check.
    /// </summary>
    public IReadOnlyList<string> Modifiers { get; init; } = [];
    public required int Quantity { get; init; }
    /// <summary>Сумма по строке.</summary>
    public required long Total { get; init; }
    public string? VatCode { get; init; }
    public string? Commodity { get; init; }
}

/// <summary>Ставка НДС с периодом действия.</summary>
public sealed record FiscalVatRate(string Code, int RateBp, string From, string? Until);
