using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Экран гостя через сервер: касса публикует, экран на другом устройстве читает.</summary>
public sealed class CustomerDisplayApi
{
    private const string Root = "/api/cashier/customer-display/";
    private readonly ApiClient _client;

    public CustomerDisplayApi(ApiClient client) => _client = client;

    public Task PublishAsync(PublishDisplayStateRequestDto body, CancellationToken ct = default)
        => _client.PostAsync<CustomerDisplaySnapshotDto>(Root + "state/", body, cancellationToken: ct);

    /// <summary>Кассы точки, которые публикуют экран гостя.</summary>
    public async Task<CustomerDisplaySourcesResponseDto> SourcesAsync(CancellationToken ct = default)
        => await _client.GetAsync<CustomerDisplaySourcesResponseDto>(Root + "sources/", ct)
           ?? new CustomerDisplaySourcesResponseDto();

    /// <summary>Последнее состояние экрана кассы-источника; null, если она ещё ничего не публиковала.</summary>
    public Task<CustomerDisplaySnapshotDto?> SnapshotAsync(string source, CancellationToken ct = default)
        => _client.GetAsync<CustomerDisplaySnapshotDto>(Root + "state/?source=" + Uri.EscapeDataString(source), ct);
}
