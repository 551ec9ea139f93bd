/*
 * Payment terminal details. Every field is nullable, so a missing key reads as null.
 */
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Сведения о платёжном терминале кассы.</summary>
public sealed record TerminalMetaDto
{
    [JsonPropertyName("terminal_id")]   public string? TerminalId { get; init; }
    [JsonPropertyName("model")]         public string? Model { get; init; }
    [JsonPropertyName("serial_number")] public string? SerialNumber { get; init; }
}
