/*
 * Client for the supplier store: the supplier list and catalog, purchase orders with create,
 * receive and cancel, and the device config read from a path outside the store root. List calls
 * unwrap the Results of their response and fall back to an empty list. Calls for a single object
 * throw a decoding error on an empty response. Receiving sends AllowNegativeCash only as true or
 * null, never false.
 */
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Магазин поставщиков (заказы поставщикам) и настройки устройства.</summary>
public sealed class StoreApi
{
    private const string Root = "/api/cashier/store/";
    private readonly ApiClient _client;

    public StoreApi(ApiClient client) => _client = client;

    /// <summary>
    /// A null response and a null Results both give an empty list.
    /// </summary>
    public async Task<List<StoreSupplierDto>> SuppliersAsync(CancellationToken ct = default)
        => (await _client.GetAsync<StoreSuppliersResponseDto>(Root + "suppliers/", ct))?.Results ?? [];

    /// <summary>Карточка поставщика с каталогом товаров.</summary>
    public async Task<StoreSupplierDetailDto> CatalogAsync(string supplierId, CancellationToken ct = default)
        => await _client.GetAsync<StoreSupplierDetailDto>(Root + "suppliers/" + Uri.EscapeDataString(supplierId) + "/", ct)
           ?? throw ApiException.Decoding("в ответе нет поставщика");

    public async Task<List<PurchaseOrderDto>> OrdersAsync(CancellationToken ct = default)
        => (await _client.GetAsync<PurchaseOrdersResponseDto>(Root + "orders/", ct))?.Results ?? [];

    /// <summary>
    /// Each (ProductId, Qty) pair becomes one request item, in input order; for example, [("p1",
    /// 2.5)] sends one item with quantity 2.5. Comment, phone and address are sent as given, nulls
    /// included.
    /// </summary>
    public async Task<PurchaseOrderDto> CreateOrderAsync(string supplierId,
        IEnumerable<(string ProductId, decimal Qty)> items, string? comment, string? phone, string? address,
        CancellationToken ct = default)
        => await _client.PostAsync<PurchaseOrderDto>(Root + "orders/", new CreatePurchaseOrderRequestDto
               {
                   SupplierId = supplierId,
                   Items = items.Select(i => new CreatePurchaseOrderRequestDto.Item { ProductId = i.ProductId, Quantity = i.Qty }).ToList(),
                   Comment = comment,
                   ContactPhone = phone,
                   DeliveryAddress = address,
               }, cancellationToken: ct)
           ?? throw ApiException.Decoding("в ответе нет заказа");

    /// <summary>Приёмка: на складе появляется поставка, оплата — из <paramref name="paymentSource"/>.</summary>
    public async Task<PurchaseOrderDto> ReceiveOrderAsync(string orderId, string paymentSource, bool allowNegativeCash,
        CancellationToken ct = default)
        => await _client.PostAsync<PurchaseOrderDto>(OrderPath(orderId) + "receive/", new ReceivePurchaseOrderRequestDto
               {
                   PaymentSource = paymentSource,
                   AllowNegativeCash = allowNegativeCash ? true : null,
               }, cancellationToken: ct)
           ?? throw ApiException.Decoding("в ответе нет заказа");

    /// <summary>
    /// Cancel posts no body, and the server's updated order must come back.
    /// </summary>
    public async Task<PurchaseOrderDto> CancelOrderAsync(string orderId, CancellationToken ct = default)
        => await _client.PostAsync<PurchaseOrderDto>(OrderPath(orderId) + "cancel/", null, cancellationToken: ct)
           ?? throw ApiException.Decoding("в ответе нет заказа");

    /// <summary>Права, флаги и настройки этого устройства (/config).</summary>
    public async Task<DeviceConfigDto> DeviceConfigAsync(CancellationToken ct = default)
        => await _client.GetAsync<DeviceConfigDto>("/api/cashier/config/", ct)
           ?? throw ApiException.Decoding("в ответе нет настроек устройства");

    /// <summary>
    /// Purchase order paths sit under orders/ of the store root; for example, the id "a b" gives
    /// /api/cashier/store/orders/a%20b/.
    /// </summary>
    private static string OrderPath(string id) => Root + "orders/" + Uri.EscapeDataString(id) + "/";
}
