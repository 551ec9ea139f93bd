using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело захвата заданий на печать (или продления уже захваченных).</summary>
public sealed record ClaimKitchenTicketsRequestDto
{
    [JsonPropertyName("ids")] public List<string> Ids { get; init; } = new();
}
