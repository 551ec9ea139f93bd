using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;

namespace EldeVex.Core.Services;

/// <summary>
/// Смена кассы: текущая или последняя закрытая (<see cref="Current"/>). Открытие и закрытие идут
/// только на сервер; оплаты, принятые без связи, сразу добавляются к итогам на экране. Последний
/// вид хранится в кэше «shift», чтобы без связи было что показать.
/// </summary>
public sealed partial class ShiftStore : ObservableObject
{
    private const string CacheKey = "shift";
    private readonly ShiftsApi _api;
    private readonly LocalCache _cache;
    private readonly Outbox _outbox;
    private readonly Connectivity _net;

    public ShiftStore(ShiftsApi api, LocalCache cache, Outbox outbox, Connectivity net)
    {
        _api = api;
        _cache = cache;
        _outbox = outbox;
        _net = net;
        // Backing field: nothing can be subscribed while the constructor runs.
        _current = cache.Read<Snapshot>(CacheKey)?.Shift;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOpen))]
    private ShiftDto? _current;

    /// <summary>Известно ли, открыта ли смена: с сервера или, без связи, из кэша.</summary>
    [ObservableProperty] private bool _isResolved;

    public bool IsOpen => Current is { ClosedAt: null } shift && !string.IsNullOrEmpty(shift.Id);

    /// <summary>
    /// «Должно быть в ящике»: размен на начало плюс наличная выручка минус наличные возвраты,
    /// выплаты и расходы.
    /// </summary>
    public static decimal ExpectedCashOf(ShiftDto shift)
        => (shift.OpeningCash ?? 0m) + shift.Totals.Cash
           - (shift.Totals.CashRefunds ?? 0m) - (shift.Totals.CashPayouts ?? 0m) - (shift.Totals.CashExpenses ?? 0m);

    /// <summary>Оплаты, принятые без связи и ещё не дошедшие до сервера; null, если таких нет.</summary>
    public string? UnsentMoneyWarning
    {
        get
        {
            var unsent = _outbox.Pending.Where(op => op.Kind == OutboxKind.PayOrder).ToList();
            if (unsent.Count == 0) return null;
            var sum = unsent.Sum(op => op.Amount ?? 0m);
            return $"Без связи принято {unsent.Count} {Plural.Pick(unsent.Count, "оплата", "оплаты", "оплат")} на {Money.Rub(sum)} — "
                   + "они ещё не на сервере, и итоги смены их пока не учитывают.";
        }
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!_net.IsOnlineNow && Current is not null)
        {
            IsResolved = true;
            return;
        }
        try
        {
            Remember((await _api.ActiveAsync(ct)).Shift);
            IsResolved = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // What was last seen stays; with a cached shift the state still counts as known.
            AppLog.Warn("shift", "смена не прочитана: " + ex.Message);
            if (Current is not null) IsResolved = true;
        }
    }

    /// <summary>Открывает смену на сервере; ошибка доходит до экрана.</summary>
    public async Task OpenAsync(string cashierName, decimal openingCash, string? notes)
    {
        Remember(await _api.OpenAsync(cashierName, openingCash, notes));
        IsResolved = true;
        AppLog.Info("shift", $"смена открыта: {cashierName}, размен {Money.Rub(openingCash)}");
    }

    /// <summary>Закрывает смену на сервере; ошибка доходит до экрана.</summary>
    public async Task CloseAsync(decimal closingCash, string? notes)
    {
        Remember(await _api.CloseAsync(closingCash, notes));
        AppLog.Info("shift", $"смена закрыта, в ящике {Money.Rub(closingCash)}");
    }

    /// <summary>Оплата, принятая без связи, сразу видна в итогах открытой смены.</summary>
    public void ApplyLocalPayment(PaymentResult payment)
    {
        if (Current is not { } shift || !IsOpen) return;
        var totals = shift.Totals;
        totals = payment.Method switch
        {
            PaymentMethod.Cash => totals with { Cash = totals.Cash + payment.Total },
            PaymentMethod.Card => totals with { Card = totals.Card + payment.Total },
            PaymentMethod.Transfer => totals with { Transfer = totals.Transfer + payment.Total },
            PaymentMethod.QrCode => totals with { Qrcode = totals.Qrcode + payment.Total },
            PaymentMethod.Mixed => totals with { Mixed = totals.Mixed + payment.Total },
            _ => totals,
        };
        Remember(shift with { Totals = totals with { Total = totals.Total + payment.Total, Orders = totals.Orders + 1 } });
    }

    private void Remember(ShiftDto? shift)
    {
        Current = shift;
        _cache.Write(CacheKey, new Snapshot { Shift = shift });
    }

    /// <summary>Снимок смены в кэше.</summary>
    public sealed class Snapshot
    {
        public ShiftDto? Shift { get; init; }
    }
}
