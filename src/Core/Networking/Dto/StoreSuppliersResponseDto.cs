/*
 * Wraps the supplier list. Results is empty, not null, when the key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Список поставщиков магазина.</summary>
public sealed record StoreSuppliersResponseDto
{
    [JsonPropertyName("results")] public List<StoreSupplierDto> Results { get; init; } = new();
}
