using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Фискальные настройки заведения. IsFiscat — у точки есть фискальный регистратор. TaxType —
/// режим налогообложения; DefaultVatCode и DefaultCommodity — код НДС и предмет расчёта для
/// блюд без своих кодов. OnFailure — «allow»: при сбое ФР оплату можно провести без чека.
/// </summary>
public sealed record FiscalConfigDto
{
    [JsonPropertyName("is_fiscat")]         public bool IsFiscat { get; init; }
    [JsonPropertyName("tax_type")]          public string? TaxType { get; init; }
    [JsonPropertyName("default_vat_code")]  public string? DefaultVatCode { get; init; }
    [JsonPropertyName("default_commodity")] public string? DefaultCommodity { get; init; }
    [JsonPropertyName("receipt_footer")]    public string? ReceiptFooter { get; init; }
    [JsonPropertyName("on_failure")]        public string? OnFailure { get; init; }
    [JsonPropertyName("vat_rates")]         public List<VatRate> VatRates { get; init; } = new();

    /// <summary>
    /// Ставка НДС по коду в базисных пунктах (2000 = 20 %), действует с From по Until
    /// (ISO-даты, Until = null — бессрочно).
    /// </summary>
    public sealed record VatRate
    {
        [JsonPropertyName("code")]    public string Code { get; init; } = string.Empty;
        [JsonPropertyName("rate_bp")] public int RateBp { get; init; }
        [JsonPropertyName("from")]    public string From { get; init; } = string.Empty;
        [JsonPropertyName("until")]   public string? Until { get; init; }
    }
}
