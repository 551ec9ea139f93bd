using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Стол заведения. Number — номер строкой, Zone — «hall» или «takeaway». PositionX/PositionY —
/// место на схеме зала в долях (0, 1]; касса правит их у себя при переносе стола.
/// </summary>
public sealed record TableDto
{
    [JsonPropertyName("id")]            public string Id { get; init; } = string.Empty;
    [JsonPropertyName("number")]        public string Number { get; init; } = string.Empty;
    [JsonPropertyName("zone")]          public string Zone { get; init; } = string.Empty;
    [JsonPropertyName("is_active")]     public bool IsActive { get; init; } = true;
    [JsonPropertyName("position_x")]    public double PositionX { get; set; }
    [JsonPropertyName("position_y")]    public double PositionY { get; set; }
    [JsonPropertyName("has_order")]     public bool HasOrder { get; init; }
    /// <summary>«free» или «occupied».</summary>
    [JsonPropertyName("status")]        public string? Status { get; init; }
    /// <summary>Открытый заказ стола; null — стол свободен.</summary>
    [JsonPropertyName("current_order")] public OrderDto? CurrentOrder { get; init; }
}
