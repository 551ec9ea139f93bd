using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело <c>POST /api/cashier/kassa/shift/</c>: кассир, наличные в ящике (рубли), заметка.</summary>
public sealed record OpenShiftRequestDto
{
    [JsonPropertyName("cashier_name")]  public string? CashierName { get; init; }
    [JsonPropertyName("opening_cash")]  public decimal? OpeningCash { get; init; }
    [JsonPropertyName("opening_notes")] public string? OpeningNotes { get; init; }
}
