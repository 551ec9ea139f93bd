/*
 * Wraps a purchase order DTO as display values for one list row. The constructor computes the
 * supplier name, logo URI, formatted total and subtitle once. Caption and Initial are recomputed
 * on each read from the stored order and name.
 */
using System;
using System.Globalization;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Features.Store;

public sealed class PurchaseOrderRowViewModel
{
	private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

	public PurchaseOrderRowViewModel(PurchaseOrderDto order, string? apiBaseUrl)
	{
		Order = order;
		SupplierName = PurchaseTitles.Supplier(order.Supplier?.Name);
		LogoUrl = RemoteUrl.Resolve(order.Supplier?.LogoUrl, apiBaseUrl);
		TotalFormatted = Money.RubFromKopecks(order.TotalCost);
		// Converts the creation time to local time, then formats it in ru-RU as day, abbreviated
		// month, year and 24-hour time.
		Subtitle = $"{order.Items.Count} поз. · " + order.CreatedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm", RuCulture);
	}

	public PurchaseOrderDto Order { get; }
	public string Id => Order.Id;
	public string Status => Order.Status;
	public string SupplierName { get; }
	public Uri? LogoUrl { get; }
	public string Subtitle { get; }
	public string TotalFormatted { get; }
	public string Caption =>
		$"{Order.Items.Count} {Plural.Pick(Order.Items.Count, "позиция", "позиции", "позиций")} · {RuFormat.DateTime(Order.CreatedAt)}";
	public bool HasLogo => LogoUrl is not null;
	/// <summary>
	/// Uses the already-defaulted name, so a blank supplier yields "П" from the fallback title
	/// "Поставщик".
	/// </summary>
	public string Initial => StoreInitial.Of(SupplierName);
}
