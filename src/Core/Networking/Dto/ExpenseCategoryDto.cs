/*
 * JSON shape of an expense category; KassaExpenseDto carries it as its optional Category.
 */
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Категория расхода кассы.</summary>
public sealed record ExpenseCategoryDto
{
    [JsonPropertyName("id")]   public string Id { get; init; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
}
