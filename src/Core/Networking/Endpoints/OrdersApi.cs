/*
 * Client for the cashier orders endpoints: a paged, filtered list, a single order, cancel and
 * move. Every per-order path comes from OrderPath, which escapes the id. Cancel and move send the
 * caller's key as an Idempotency-Key header, so a retry with the same key is not applied twice.
 */
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Заказы кассы: список, карточка, отмена, перенос.</summary>
public sealed class OrdersApi
{
    private const string Root = "/api/cashier/orders/";
    private readonly ApiClient _client;

    public OrdersApi(ApiClient client) => _client = client;

    /// <summary>Фильтры списка: статус в виде бэкенда (NEW, …) или null, поиск, страница.</summary>
    public sealed record ListFilters(string? Status, string Q, int Limit, int Offset);

    public async Task<OrdersListResponseDto> ListAsync(ListFilters filters, CancellationToken ct = default)
    {
        // Limit and offset are always sent. For example, Limit 50, Offset 100, status NEW and Q "
        // soup " give ?limit=50&offset=100&status=NEW&q=soup.
        var query = new List<string> { "limit=" + filters.Limit, "offset=" + filters.Offset };
        // A blank status or query is left out of the query string entirely.
        if (!string.IsNullOrWhiteSpace(filters.Status)) query.Add("status=" + Uri.EscapeDataString(filters.Status));
        if (!string.IsNullOrWhiteSpace(filters.Q)) query.Add("q=" + Uri.EscapeDataString(filters.Q.Trim()));
        return await _client.GetAsync<OrdersListResponseDto>(Root + "?" + string.Join("&", query), ct)
               ?? new OrdersListResponseDto();
    }

    public async Task<OrderDto> GetAsync(string id, CancellationToken ct = default)
        => await _client.GetAsync<OrderDto>(OrderPath(id), ct) ?? throw ApiException.Decoding("в ответе нет заказа");

    /// <summary>Отмена заказа вместе с изменениями позиций, которые сервер ещё не знал.</summary>
    public Task CancelAsync(string orderId, IReadOnlyList<ItemChangeDto> changes, CancellationToken ct,
        string idempotencyKey)
        => _client.PostAsync<OrderEnvelopeDto>(OrderPath(orderId) + "cancel/",
            new CancelOrderRequestDto { ItemChanges = changes.ToList() },
            headers: Idempotency.Header(idempotencyKey), cancellationToken: ct);

    /// <summary>
    /// The moved order comes inside an envelope; a missing envelope or a missing order in it both
    /// throw.
    /// </summary>
    public async Task<OrderDto> MoveAsync(string orderId, string targetTableId, CancellationToken ct,
        string idempotencyKey)
        => (await _client.PostAsync<OrderEnvelopeDto>(OrderPath(orderId) + "move/",
               new MoveOrderRequestDto { TargetTableId = targetTableId },
               headers: Idempotency.Header(idempotencyKey), cancellationToken: ct))?.Order
           ?? throw ApiException.Decoding("в ответе нет заказа");

    private static string OrderPath(string id) => Root + Uri.EscapeDataString(id) + "/";
}
