/*
 * Wraps the cashier shift routes, which all share one path: GET reads the active shift, POST opens
 * a shift and PATCH closes it. Open and close send an Idempotency-Key header. The short overloads
 * build the body and a fresh key, while the others take both, so a caller can resend the same
 * request with the same key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Networking.Endpoints;

/// <summary>Управление сменой. Все маршруты требуют привязанное устройство.</summary>
public sealed class ShiftsApi
{
    private readonly ApiClient _client;

    public ShiftsApi(ApiClient client)
    {
        _client = client;
    }

    /// <summary>
    /// A null response body becomes an empty envelope, so callers never receive null.
    /// </summary>
    public async Task<ShiftEnvelopeDto> ActiveAsync(CancellationToken ct = default)
        => await _client.GetAsync<ShiftEnvelopeDto>("/api/cashier/kassa/shift/", cancellationToken: ct)
               ?? new ShiftEnvelopeDto();

    /// <summary>
    /// Each call makes a new key of 32 hex digits with Guid format "N". Two calls are therefore two
    /// distinct requests to the server, and a retry needs the explicit-key overload.
    /// </summary>
    public Task<ShiftDto> OpenAsync(string? cashierName, decimal? openingCash, string? notes, CancellationToken ct = default)
        => OpenAsync(OpenRequest(cashierName, openingCash, notes), Guid.NewGuid().ToString("N"), ct);

    public async Task<ShiftDto> OpenAsync(OpenShiftRequestDto body, string idempotencyKey, CancellationToken ct = default)
    {
        var response = await _client.PostAsync<ShiftResponseDto>(
            "/api/cashier/kassa/shift/", body, headers: IdempotencyHeader(idempotencyKey), cancellationToken: ct);
        // A missing body or a missing shift throws a decoding error instead of returning null.
        return response?.Shift ?? throw ApiException.Decoding("в ответе нет смены");
    }

    public Task<ShiftDto> CloseAsync(decimal? closingCash, string? notes, CancellationToken ct = default)
        => CloseAsync(CloseRequest(closingCash, notes), Guid.NewGuid().ToString("N"), ct);

    public async Task<ShiftDto> CloseAsync(CloseShiftRequestDto body, string idempotencyKey, CancellationToken ct = default)
    {
        var response = await _client.PatchAsync<ShiftResponseDto>(
            "/api/cashier/kassa/shift/", body, IdempotencyHeader(idempotencyKey), ct);
        return response?.Shift ?? throw ApiException.Decoding("в ответе нет смены");
    }

    /// <summary>
    /// Builds a body that can be kept and passed, together with a saved key, to the explicit-key
    /// overload.
    /// </summary>
    public static OpenShiftRequestDto OpenRequest(string? cashierName, decimal? openingCash, string? notes)
        => new()
        {
            CashierName = Trimmed(cashierName),
            OpeningCash = openingCash,
            OpeningNotes = Trimmed(notes),
        };

    public static CloseShiftRequestDto CloseRequest(decimal? closingCash, string? notes)
        => new() { ClosingCash = closingCash, ClosingNotes = Trimmed(notes) };

    /// <summary>
    /// Blank or whitespace-only text becomes null, so "  " is sent as null and " note " as "note".
    /// </summary>
    private static string? Trimmed(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static System.Collections.Generic.Dictionary<string, string> IdempotencyHeader(string key)
        => new() { ["Idempotency-Key"] = key };
}
