/*
 * Warehouse client for supplies, stock items, write-offs and cash-drawer expenses, all under one
 * root. Reads fall back to an empty list or DTO when the response is empty, while creates throw a
 * decoding error. Write-offs and expenses send an Idempotency-Key header, so a retry of one
 * operation must reuse its key. Creating a supply sends no such header.
 */
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Склад точки: поставки, позиции склада, списания и расходы из кассы.</summary>
public sealed class SuppliesApi
{
    private const string Root = "/api/cashier/warehouse/";
    private readonly ApiClient _client;

    public SuppliesApi(ApiClient client) => _client = client;

    /// <summary>Поставки, свежие сверху.</summary>
    public async Task<List<SupplyDto>> ListAsync(CancellationToken ct = default)
        => await _client.GetAsync<List<SupplyDto>>(Root + "supplies/", ct) ?? [];

    /// <summary>
    /// Deserialized as a list but returned as IEnumerable; an empty response gives an empty
    /// collection.
    /// </summary>
    public async Task<IEnumerable<StockItemDto>> StockItemsAsync(CancellationToken ct = default)
        => await _client.GetAsync<List<StockItemDto>>(Root + "stock-items/", ct) ?? [];

    public async Task<SupplyDto> CreateAsync(CreateSupplyRequestDto body, CancellationToken ct = default)
        => await _client.PostAsync<SupplyDto>(Root + "supplies/", body, cancellationToken: ct)
           ?? throw ApiException.Decoding("в ответе нет поставки");

    /// <summary>
    /// An empty response gives a list with no items and a total cost of zero.
    /// </summary>
    public async Task<WriteOffListDto> WriteOffsAsync(CancellationToken ct = default)
        => await _client.GetAsync<WriteOffListDto>(Root + "write-offs/", ct) ?? new WriteOffListDto();

    /// <summary>Создаёт списание и возвращает обновлённый список.</summary>
    public async Task<WriteOffListDto> WriteOffAsync(CreateWriteOffRequestDto body, string idempotencyKey,
        CancellationToken ct = default)
        => await _client.PostAsync<WriteOffListDto>(Root + "write-offs/", body,
               headers: Idempotency.Header(idempotencyKey), cancellationToken: ct)
           ?? throw ApiException.Decoding("в ответе нет списаний");

    public async Task<KassaExpenseListDto> ExpensesAsync(CancellationToken ct = default)
        => await _client.GetAsync<KassaExpenseListDto>(Root + "expenses/", ct) ?? new KassaExpenseListDto();

    public async Task<IEnumerable<ExpenseCategoryDto>> ExpenseCategoriesAsync(CancellationToken ct = default)
        => await _client.GetAsync<List<ExpenseCategoryDto>>(Root + "expense-categories/", ct) ?? [];

    /// <summary>
    /// The reply is the single created expense, unlike a write-off, which returns the whole list.
    /// </summary>
    public async Task<KassaExpenseDto> CreateExpenseAsync(CreateKassaExpenseRequestDto body, string idempotencyKey,
        CancellationToken ct = default)
        => await _client.PostAsync<KassaExpenseDto>(Root + "expenses/", body,
               headers: Idempotency.Header(idempotencyKey), cancellationToken: ct)
           ?? throw ApiException.Decoding("в ответе нет расхода");
}
