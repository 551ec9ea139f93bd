using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Снимок фискальных настроек на диске: чтобы касса пробивала чеки и до первого ответа
/// сервера, в том числе без связи.
/// </summary>
public sealed record FiscalConfigSnapshot
{
    [JsonPropertyName("fiscal")]       public FiscalConfigDto? Fiscal { get; init; }
    [JsonPropertyName("skip_allowed")] public bool SkipAllowed { get; init; }
}
