using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Тело нового расхода кассы. Name — на что, Amount — в копейках, CategoryId — null без
/// категории. AllowNegativeCash = true — провести, даже если наличных в кассе не хватает.
/// </summary>
public sealed record CreateKassaExpenseRequestDto
{
    [JsonPropertyName("name")]                public string Name { get; init; } = string.Empty;
    [JsonPropertyName("amount")]              public long Amount { get; init; }
    [JsonPropertyName("category_id")]         public string? CategoryId { get; init; }
    [JsonPropertyName("allow_negative_cash")] public bool? AllowNegativeCash { get; init; }

    /// <summary>Тот же расход с разрешением уйти в минус по наличным.</summary>
    public CreateKassaExpenseRequestDto WithNegativeCashAllowed() => this with { AllowNegativeCash = true };
}
