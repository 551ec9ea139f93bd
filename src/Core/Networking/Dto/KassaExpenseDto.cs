/*
 * JSON shape of one cash-register expense as read from the server, with its optional category.
 */
using System;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Расход из кассы. Amount — в копейках; Comment — на что потрачено.</summary>
public sealed record KassaExpenseDto
{
    [JsonPropertyName("id")]         public string Id { get; init; } = string.Empty;
    /// <summary>
    /// Amount is a whole number of kopecks, so 150.50 rubles arrives as 15050.
    /// </summary>
    [JsonPropertyName("amount")]     public long Amount { get; init; }
    [JsonPropertyName("category")]   public ExpenseCategoryDto? Category { get; init; }
    [JsonPropertyName("comment")]    public string? Comment { get; init; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; init; }
}
