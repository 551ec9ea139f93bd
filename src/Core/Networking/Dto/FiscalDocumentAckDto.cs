using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Ответ на отправку документа из фискального журнала. Created = false — сервер этот документ
/// уже знал.
/// </summary>
public sealed record FiscalDocumentAckDto
{
    [JsonPropertyName("created")] public bool Created { get; init; }
    [JsonPropertyName("id")]      public string? Id { get; init; }
}
