using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Столы зала и заказ на столе.</summary>
public sealed class TablesApi
{
    private const string Root = "/api/cashier/tables/";
    private readonly ApiClient _client;

    public TablesApi(ApiClient client) => _client = client;

    public async Task<IEnumerable<TableDto>> ListAsync(CancellationToken ct = default)
        => (await _client.GetAsync<TablesListResponseDto>(Root, ct))?.Results ?? [];

    public async Task<TableDto> CreateAsync(int number, string zone, int capacity, double x, double y,
        CancellationToken ct = default)
        => await _client.PostAsync<TableDto>(Root,
               new CreateTableRequestDto { Number = number, Zone = zone, Capacity = capacity, PositionX = x, PositionY = y },
               cancellationToken: ct)
           ?? throw ApiException.Decoding("в ответе нет стола");

    /// <summary>Новое место стола на схеме (доли ширины и высоты зала).</summary>
    public Task UpdateAsync(string id, double x, double y, CancellationToken ct = default)
        => _client.PatchAsync<TableDto>(Root + Uri.EscapeDataString(id) + "/",
            new UpdateTableRequestDto { PositionX = x, PositionY = y }, null, ct);

    /// <summary>Стол убирается со схемы; его история на сервере остаётся.</summary>
    public Task DeactivateAsync(string id, CancellationToken ct = default)
        => _client.PatchAsync<TableDto>(Root + Uri.EscapeDataString(id) + "/",
            new UpdateTableRequestDto { IsActive = false }, null, ct);

    /// <summary>Открытый заказ стола или null, если стол свободен.</summary>
    public async Task<OrderDto?> CurrentOrderAsync(string tableId, CancellationToken ct = default)
        => (await _client.GetAsync<OrderEnvelopeDto>(OrderPath(tableId), ct))?.Order;

    /// <summary>Полный снимок заказа стола; повтор с тем же ключом сервер не применит дважды.</summary>
    public async Task<OrderDto> UpsertOrderAsync(string tableId, UpsertTableOrderRequestDto body,
        CancellationToken ct, string idempotencyKey)
        => (await _client.PostAsync<OrderEnvelopeDto>(OrderPath(tableId), body,
               headers: Idempotency.Header(idempotencyKey), cancellationToken: ct))?.Order
           ?? throw ApiException.Decoding("в ответе нет заказа");

    /// <summary>Оплата заказа стола; повтор с тем же ключом сервер не проведёт дважды.</summary>
    public async Task<TablePayResponseDto> PayAsync(string tableId, PayOrderRequestDto body, CancellationToken ct,
        string idempotencyKey)
        => await _client.PostAsync<TablePayResponseDto>(Root + Uri.EscapeDataString(tableId) + "/pay/", body,
               headers: Idempotency.Header(idempotencyKey), cancellationToken: ct)
           ?? throw ApiException.Decoding("в ответе нет оплаты");

    private static string OrderPath(string tableId) => Root + Uri.EscapeDataString(tableId) + "/order/";
}
