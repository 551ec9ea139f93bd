/*
 * Holds one order as System.Text.Json reads it from the server, each property bound to its
 * snake_case key. Strings and Items start as non-null defaults, so readers need no null checks
 * when a key is missing. Payments stays nullable, so a missing list reads as null, which is not
 * the same as an empty one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Заказ на сервере. Суммы — в рублях. TableNumber и Zone («hall»/«takeaway») есть только у
/// заказа стола. Source — откуда заказ («cash», «app», «qr», …). ClientRequestId — локальный id
/// черновика кассы, создавшей заказ. ClosedOnServer — заказ закрыт (оплачен или отменён) и
/// дописывать в него нельзя.
/// </summary>
public sealed record OrderDto
{
    /// <summary>
    /// An absent id reads as an empty string, not null.
    /// </summary>
    [JsonPropertyName("id")]                public string Id { get; init; } = string.Empty;
    [JsonPropertyName("number")]            public int Number { get; init; }
    [JsonPropertyName("status")]            public string Status { get; init; } = string.Empty;
    [JsonPropertyName("source")]            public string Source { get; init; } = string.Empty;
    [JsonPropertyName("table_number")]      public string? TableNumber { get; init; }
    [JsonPropertyName("zone")]              public string? Zone { get; init; }
    [JsonPropertyName("client_request_id")] public string? ClientRequestId { get; init; }
    [JsonPropertyName("comment")]           public string? Comment { get; init; }
    [JsonPropertyName("client_phone")]      public string? ClientPhone { get; init; }
    [JsonPropertyName("delivery_address")]  public string? DeliveryAddress { get; init; }
    [JsonPropertyName("is_paid")]           public bool IsPaid { get; init; }
    [JsonPropertyName("paid_from_app")]     public bool PaidFromApp { get; init; }
    /// <summary>
    /// This is separate from IsPaid because, by the summary, a cancelled order is closed too. So
    /// IsPaid false with ClosedOnServer true is a valid pair.
    /// </summary>
    [JsonPropertyName("closed_on_server")]  public bool ClosedOnServer { get; init; }
    [JsonPropertyName("subtotal")]          public decimal Subtotal { get; init; }
    [JsonPropertyName("discount")]          public decimal Discount { get; init; }
    /// <summary>
    /// Total is taken as the server sends it and is not recomputed from Subtotal and Discount here.
    /// </summary>
    [JsonPropertyName("total")]             public decimal Total { get; init; }
    [JsonPropertyName("created_at")]        public DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("updated_at")]        public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// Unlike CreatedAt and UpdatedAt, which fall back to default(DateTimeOffset), a missing
    /// completion time stays null.
    /// </summary>
    [JsonPropertyName("completed_at")]      public DateTimeOffset? CompletedAt { get; init; }
    [JsonPropertyName("items")]             public List<OrderItemDto> Items { get; init; } = new();
    /// <summary>
    /// A missing payments key leaves null here, while a missing items key leaves the empty list
    /// from the initializer.
    /// </summary>
    [JsonPropertyName("payments")]          public List<OrderPaymentDto>? Payments { get; init; }
}
