/*
 * Wraps the venue's payment methods. Results defaults to an empty list, and a missing acquiring
 * key leaves Acquiring null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Способы оплаты заведения и его настройка эквайринга.</summary>
public sealed record PaymentSettingsResponseDto
{
    [JsonPropertyName("results")]   public List<PaymentSettingDto> Results { get; init; } = new();
    [JsonPropertyName("acquiring")] public AcquiringSettingsDto? Acquiring { get; init; }
}
