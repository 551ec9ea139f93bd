using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Тело новой поставки. PaymentSource — API-имя источника оплаты. AllowNegativeCash = true —
/// провести, даже если наличных в кассе не хватает (после подтверждения кассиром).
/// </summary>
public sealed record CreateSupplyRequestDto
{
    [JsonPropertyName("supplier_name")]       public string? SupplierName { get; init; }
    [JsonPropertyName("comment")]             public string? Comment { get; init; }
    [JsonPropertyName("payment_source")]      public string PaymentSource { get; init; } = string.Empty;
    [JsonPropertyName("items")]               public List<Item> Items { get; init; } = new();
    [JsonPropertyName("allow_negative_cash")] public bool? AllowNegativeCash { get; init; }

    /// <summary>Та же поставка с разрешением уйти в минус по наличным.</summary>
    public CreateSupplyRequestDto WithNegativeCashAllowed() => this with { AllowNegativeCash = true };

    /// <summary>
    /// Позиция поставки: складская — по StockItemId, новая — с Name, Unit и фасовкой.
    /// Quantity — в базовых единицах, CostPerUnit — копеек за базовую единицу.
    /// </summary>
    public sealed record Item
    {
        [JsonPropertyName("stock_item_id")] public string? StockItemId { get; init; }
        [JsonPropertyName("name")]          public string? Name { get; init; }
        [JsonPropertyName("unit")]          public string? Unit { get; init; }
        [JsonPropertyName("pack_label")]    public string? PackLabel { get; init; }
        [JsonPropertyName("pack_size")]     public double? PackSize { get; init; }
        [JsonPropertyName("quantity")]      public double Quantity { get; init; }
        [JsonPropertyName("cost_per_unit")] public long CostPerUnit { get; init; }
    }
}
