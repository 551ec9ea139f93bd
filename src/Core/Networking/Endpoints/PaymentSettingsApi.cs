/*
 * Fetches the point's payment settings from a single fixed path; an empty response throws a
 * decoding error instead of giving defaults.
 */
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Способы оплаты точки и настройки эквайринга.</summary>
public sealed class PaymentSettingsApi
{
    private readonly ApiClient _client;

    public PaymentSettingsApi(ApiClient client) => _client = client;

    public async Task<PaymentSettingsResponseDto> GetAsync(CancellationToken ct = default)
        => await _client.GetAsync<PaymentSettingsResponseDto>("/api/cashier/payment-settings/", ct)
           ?? throw ApiException.Decoding("в ответе нет настроек оплаты");
}
