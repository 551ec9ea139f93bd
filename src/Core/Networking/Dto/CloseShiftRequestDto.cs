using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело <c>PATCH /api/cashier/kassa/shift/</c>: пересчитанные наличные (рубли) и заметка.</summary>
public sealed record CloseShiftRequestDto
{
    [JsonPropertyName("closing_cash")]  public decimal? ClosingCash { get; init; }
    [JsonPropertyName("closing_notes")] public string? ClosingNotes { get; init; }
}
