using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Тело захвата фискальных заданий (или продления захвата). Ids: 1..200.
/// Rc — регистрационный номер ККТ, необязательный.
/// </summary>
public sealed record FiscalTaskIdsRequestDto
{
    [JsonPropertyName("ids")] public List<string> Ids { get; init; } = new();
    [JsonPropertyName("rc")]  public string? Rc { get; init; }
}
