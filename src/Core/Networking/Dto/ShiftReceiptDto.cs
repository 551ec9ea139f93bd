using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>Ответ `GET /v1/waiter/shifts/{id}/receipt` — данные для печати смены.</summary>
public sealed record ShiftReceiptDto(
    [property: JsonPropertyName("receipt_title")] string ReceiptTitle,
    [property: JsonPropertyName("header_lines")] List<string>? HeaderLines,
    [property: JsonPropertyName("shift_id")] string ShiftId,
    [property: JsonPropertyName("waiter_name")] string WaiterName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("opened_at")] string OpenedAt,
    [property: JsonPropertyName("closed_at")] string ClosedAt,
    [property: JsonPropertyName("subtotal")] decimal Subtotal,
    [property: JsonPropertyName("discount_total")] decimal DiscountTotal,
    [property: JsonPropertyName("order_total")] decimal OrderTotal,
    [property: JsonPropertyName("footer_lines")] List<string>? FooterLines);
