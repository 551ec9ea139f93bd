using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Тело создания стола: номер, зона («hall»/«takeaway»), мест и место на схеме.</summary>
public sealed record CreateTableRequestDto
{
    [JsonPropertyName("number")]     public int Number { get; init; }
    [JsonPropertyName("zone")]       public string Zone { get; init; } = string.Empty;
    [JsonPropertyName("capacity")]   public int Capacity { get; init; }
    [JsonPropertyName("position_x")] public double PositionX { get; init; }
    [JsonPropertyName("position_y")] public double PositionY { get; init; }
}
