using System.ComponentModel;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.CustomerDisplay;

/// <summary>
/// Что экран гостя показывает помимо заказа: название заведения, разделы меню на экране
/// покоя и, для способа оплаты, QR или реквизиты — как их задало заведение.
/// </summary>
public sealed class CustomerDisplayBranding : IDisposable
{
    private readonly MenuCatalogStore _menu;
    private readonly PaymentSettingsStore _payments;
    private readonly AuthStore _auth;
    private readonly AppSettings _settings;

    public CustomerDisplayBranding(MenuCatalogStore menu, PaymentSettingsStore payments, AuthStore auth, AppSettings settings)
    {
        _menu = menu;
        _payments = payments;
        _auth = auth;
        _settings = settings;
        _menu.Changed += OnMenuChanged;
        _payments.Changed += OnChanged;
        _auth.PropertyChanged += OnSourceChanged;
        _settings.PropertyChanged += OnSourceChanged;
    }

    /// <summary>Что-то из показанного поменялось.</summary>
    public event Action? Changed;

    /// <summary>Название заведения; без привязки — подпись устройства.</summary>
    public string Title => _auth.EstablishmentName is { Length: > 0 } name ? name : _settings.DeviceLabel.Trim();

    /// <summary>Строка экрана покоя: разделы меню через точку.</summary>
    public string IdleText => string.Join(" · ", _menu.Categories.Select(c => c.Name));

    /// <summary>QR для оплаты этим способом (API-имя), если заведение его задало.</summary>
    public string? QrPayloadFor(string? method) => SettingOf(method)?.QrPayload is { Length: > 0 } qr ? qr : null;

    /// <summary>Название способа оплаты и реквизиты, если они заданы.</summary>
    public string? MethodTextFor(string? method)
    {
        if (PaymentMethods.Parse(method) == PaymentMethod.Unknown) return null;
        var setting = SettingOf(method);
        var title = setting?.Title is { Length: > 0 } named ? named : PaymentMethods.Title(method);
        return setting?.Details is { Length: > 0 } details ? title + "\n" + details : title;
    }

    private PaymentSettingDto? SettingOf(string? method)
        => method is { Length: > 0 } && _payments.Find(method) is { Enabled: true } setting ? setting : null;

    private void OnChanged() => Changed?.Invoke();

    private void OnMenuChanged(object? sender, EventArgs e) => Changed?.Invoke();

    private void OnSourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AuthStore.EstablishmentName) or nameof(AppSettings.DeviceLabel))
            Changed?.Invoke();
    }

    public void Dispose()
    {
        _menu.Changed -= OnMenuChanged;
        _payments.Changed -= OnChanged;
        _auth.PropertyChanged -= OnSourceChanged;
        _settings.PropertyChanged -= OnSourceChanged;
    }
}
