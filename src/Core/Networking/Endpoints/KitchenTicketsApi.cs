using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Кухонные тикеты официантов, которые печатает касса: взять, напечатать, подтвердить.</summary>
public sealed class KitchenTicketsApi
{
    private const string Root = "/api/cashier/kitchen-tickets/";
    private readonly ApiClient _client;

    public KitchenTicketsApi(ApiClient client) => _client = client;

    /// <summary>Тикеты, ждущие печати.</summary>
    public async Task<KitchenTicketsResponseDto> PendingAsync(CancellationToken ct = default)
        => await _client.GetAsync<KitchenTicketsResponseDto>(Root, ct) ?? new KitchenTicketsResponseDto();

    /// <summary>Берёт тикеты на печать этой кассой; сервер отвечает, какие достались ей.</summary>
    public async Task<ClaimKitchenTicketsResponseDto> ClaimAsync(IReadOnlyList<string> ids, CancellationToken ct = default)
        => await _client.PostAsync<ClaimKitchenTicketsResponseDto>(Root + "claim/",
               new ClaimKitchenTicketsRequestDto { Ids = ids.ToList() }, cancellationToken: ct)
           ?? new ClaimKitchenTicketsResponseDto();

    /// <summary>Тикеты напечатаны.</summary>
    public Task AckAsync(IReadOnlyList<string> ids, CancellationToken ct = default)
        => _client.PostAsync<KitchenTicketsResponseDto>(Root + "ack/",
            new KitchenTicketIdsRequestDto { Ids = ids.ToList() }, cancellationToken: ct);

    /// <summary>Тикеты не напечатаны: сервер снова предложит их кассам.</summary>
    public Task ReleaseAsync(IReadOnlyList<string> ids, CancellationToken ct = default)
        => _client.PostAsync<KitchenTicketsResponseDto>(Root + "release/",
            new KitchenTicketIdsRequestDto { Ids = ids.ToList() }, cancellationToken: ct);
}
