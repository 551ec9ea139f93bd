using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Строка заказа на экране гостя; суммы — в копейках.</summary>
public sealed record CustomerDisplayLineDto
{
    [JsonPropertyName("name")]       public string Name { get; init; } = string.Empty;
    [JsonPropertyName("qty")]        public int Qty { get; init; }
    [JsonPropertyName("unit_price")] public long UnitPrice { get; init; }
    [JsonPropertyName("total")]      public long Total { get; init; }
    /// <summary>Скидка на строку; null — без скидки.</summary>
    [JsonPropertyName("discount")]   public long? Discount { get; init; }
    [JsonPropertyName("modifiers")]  public List<string>? Modifiers { get; init; }
}
