/*
 * Pairs this device with the server by sending a one-time code to a public route without
 * authentication, then applies the returned key and device and establishment details through the
 * auth store. When an instance directory is given, it holds an address for the length of the
 * request and confirms the pairing only after the session has been stored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Привязка устройства по одноразовому коду. Публичный маршрут (без инстанса/ключа).</summary>
public sealed class PairingApi
{
    private readonly ApiClient _client;
    private readonly AuthStore _auth;
    private readonly AppSettings _settings;
    private readonly InstanceDirectory? _instances;

    public PairingApi(ApiClient client, AuthStore auth, AppSettings settings, InstanceDirectory? instances = null)
    {
        _client = client;
        _auth = auth;
        _settings = settings;
        _instances = instances;
    }

    public async Task<DevicePairingSession> PairAsync(string code, CancellationToken ct = default)
    {
        // The hold is disposed when the method exits, whether it returns or throws. With no
        // directory it is null, and the using statement skips it.
        using var hold = _instances?.HoldAddress();

        var response = await _client.PostAsync<DevicePairResponseDto>(
            "/api/public/devices/pair",
            new DevicePairRequestDto { Code = code.Trim(), DeviceName = DeviceName() },
            authenticated: false,
            cancellationToken: ct);

        // A missing key or establishment id counts as a decoding failure, so neither the auth
        // store nor the directory is updated.
        if (string.IsNullOrEmpty(response.ApiKey) || string.IsNullOrEmpty(response.Device.EstablishmentId))
            throw ApiException.Decoding("сервер не вернул ключ устройства");

        var session = new DevicePairingSession(
            response.ApiKey, response.Device.Id, response.Device.Name,
            response.Device.EstablishmentId, response.Device.EstablishmentName);

        // The session is applied before ConfirmPaired, so the directory is confirmed only once the
        // key is stored.
        _auth.ApplyPairing(session);
        _instances?.ConfirmPaired();
        return session;
    }

    private string DeviceName()
    {
        var label = _settings.DeviceLabel.Trim();
        // A blank configured label falls back to a prefix plus the machine name.
        if (label.Length == 0) label = ("Касса " + Environment.MachineName).Trim();
        // A longer name is cut to its first 80 characters, so a 95-character label is sent as 80.
        return label.Length <= 80 ? label : label.Substring(0, 80);
    }
}
