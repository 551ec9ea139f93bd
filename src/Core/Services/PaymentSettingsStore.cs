using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;

namespace EldeVex.Core.Services;

/// <summary>
/// Способы оплаты точки и настройки эквайринга. Без связи — последние полученные, из кэша
/// («payment-settings», «payment-settings-acquiring»).
/// </summary>
public sealed class PaymentSettingsStore
{
    private const string SettingsKey = "payment-settings";
    private const string AcquiringKey = "payment-settings-acquiring";
    private readonly PaymentSettingsApi _api;
    private readonly AppSettings _settings;
    private readonly LocalCache _cache;
    private readonly Connectivity _net;

    public PaymentSettingsStore(PaymentSettingsApi api, AppSettings settings, LocalCache cache, Connectivity net)
    {
        _api = api;
        _settings = settings;
        _cache = cache;
        _net = net;
        Methods = cache.Read<List<PaymentSettingDto>>(SettingsKey) ?? [];
        Acquiring = cache.Read<AcquiringSettingsDto>(AcquiringKey);
    }

    /// <summary>Способы оплаты, как их настроила точка.</summary>
    public IReadOnlyList<PaymentSettingDto> Methods { get; private set; }

    public AcquiringSettingsDto? Acquiring { get; private set; }

    /// <summary>Настройки поменялись.</summary>
    public event Action? Changed;

    /// <summary>Способ оплаты по коду бэкенда (регистр не важен) или null.</summary>
    public PaymentSettingDto? Find(string method)
        => Methods.FirstOrDefault(m => string.Equals(m.Method, method, StringComparison.OrdinalIgnoreCase));

    /// <summary>Перечитывает настройки; без связи и при ошибке остаются прежние.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!_net.IsOnlineNow) return;
        try
        {
            var response = await _api.GetAsync(ct);
            Methods = response.Results;
            Acquiring = response.Acquiring;
            _cache.Write(SettingsKey, response.Results);
            if (response.Acquiring is { } acquiring) _cache.Write(AcquiringKey, acquiring);
            else _cache.Delete(AcquiringKey);
            Changed?.Invoke();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Warn("payments", $"настройки оплаты не прочитаны ({_settings.ApiBaseUrl}): {ex.Message}");
        }
    }
}
