using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Досылка записей, сделанных без связи, и пульс устройства.</summary>
public sealed class SyncApi
{
    private const string Root = "/api/cashier/sync/";
    private readonly ApiClient _client;

    public SyncApi(ApiClient client) => _client = client;

    /// <summary>Одна офлайн-запись со временем, когда её сделали; ключ — id операции очереди.</summary>
    public async Task<SyncResponseDto> PushAsync(SyncRequestDto body, string idempotencyKey,
        CancellationToken ct = default)
        => await _client.PostAsync<SyncResponseDto>(Root, body,
               headers: Idempotency.Header(idempotencyKey), cancellationToken: ct)
           ?? new SyncResponseDto();

    public Task HeartbeatAsync(HeartbeatRequestDto body, CancellationToken ct = default)
        => _client.PostAsync<SyncResponseDto>(Root + "heartbeat/", body, cancellationToken: ct);
}
