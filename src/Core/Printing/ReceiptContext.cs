namespace EldeVex.Core.Printing;

/// <summary>
/// Supplies the template-and-locale-specific values the renderer needs but the
/// <see cref="Services.PosTransaction"/> doesn't carry. The establishment name / cashier name are
/// settings; the currency symbol is a localisation hint to the renderer, not a state value.
/// </summary>
public sealed record ReceiptContext(
	string EstablishmentName,
	string CashierName,
	string? CurrencySymbol = null)
{
	/// <summary>
	/// Both names hold null here, not empty strings; `null!` only silences the nullable-type
	/// warning.
	/// </summary>
	public static readonly ReceiptContext Empty = new ReceiptContext(null!, null!, null);
}
