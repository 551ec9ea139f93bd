/*
 * Builds the snapshot the guest sees on the customer display and keeps it in State, raising
 * Changed after each rebuild. The stage is one of idle, order, paying or paid, and the snapshot is
 * made from the current table's order lines, catalog discounts, and the payment or receipt.
 * ShowOrder, ShowPaying and Clear choose the stage and its sources; after that, order-store events
 * and payment property changes trigger rebuilds. A receipt starts a hold timer that later returns
 * the display to idle. In Broadcast mode each rebuild schedules a debounced send to the server,
 * and sends that arrive while one is in flight are merged into one more send of the latest State.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Features.Hall;
using EldeVex.Features.Payment;

namespace EldeVex.Core.Services;

/// <summary>
/// Что видит гость на дисплее покупателя: снимок заказа, оплаты или чека.
/// Снимок собирается в <see cref="Build"/> и хранится в <see cref="State"/>;
/// локальное окно перерисовывается по <see cref="Changed"/>, а в режиме Broadcast
/// снимок с задержкой публикуется на сервер.
/// Стадии: idle, order, paying, paid; чек держится на экране 5 с.
/// </summary>
public sealed partial class CustomerDisplayService : ObservableObject, IDisposable
{
    private readonly TableOrderStore _orders;
    private readonly MenuCatalogStore _catalog;
    private readonly AppSettings _settings;
    private readonly AuthStore _auth;
    private readonly CustomerDisplayApi _api;

    /// <summary>
    /// Стол, оплата и чек, по которым строится снимок.
    /// </summary>
    private TableViewModel? _table;
    private PaymentViewModel? _payment;
    private PaymentResult? _receipt;

    /// Таймер показа чека; по истечении дисплей возвращается в idle.
    private CancellationTokenSource? _paidTimer;

    /// Таймер debounce публикации.
    private CancellationTokenSource? _publishTimer;
    /// <summary>
    /// _publishing is true while the PublishAsync loop runs; _publishDirty asks that loop to send
    /// again; _disposed stops rebuilds, timer callbacks and further sends.
    /// </summary>
    private bool _publishing, _publishDirty, _disposed;

    /// <summary>
    /// Copied into State.Stage by Build and compared by string in every handler, so the four
    /// literal values must match exactly.
    /// </summary>
    private string _stage = "idle";

    [ObservableProperty]
    private CustomerDisplayStateDto _state = CustomerDisplayStateDto.Idle;

    public CustomerDisplayService(TableOrderStore orders, MenuCatalogStore catalog,
        AppSettings settings, AuthStore auth, CustomerDisplayApi api)
    {
        _orders = orders;
        _catalog = catalog;
        _settings = settings;
        _auth = auth;
        _api = api;
        // Both subscriptions are removed only in Dispose.
        _orders.OrderChanged += OnOrderChanged;
        _settings.PropertyChanged += OnSettingsChanged;
    }

    public event Action? Changed;

    /// <summary>Режим дисплея покупателя.</summary>
    public CustomerDisplayMode Mode => _settings.CustomerDisplayMode;

    /// <summary>
    /// Имя, под которым касса публикует дисплей: AuthStore.DeviceName,
    /// затем настройка DeviceLabel, затем имя машины.
    /// </summary>
    public string SourceName =>
        !string.IsNullOrEmpty(_auth.DeviceName) ? _auth.DeviceName!
        : !string.IsNullOrWhiteSpace(_settings.DeviceLabel) ? _settings.DeviceLabel!.Trim()
        : Environment.MachineName;

    public void ShowOrder(TableViewModel table)
    {
        // Cancelling the receipt hold stops its callback from resetting this new order to idle;
        // detaching stops an earlier payment's events from triggering rebuilds.
        CancelPaidTimer();
        DetachPayment();
        _table = table;
        _receipt = null;
        _stage = "order";
        Rebuild();
    }

    public void ShowPaying(TableViewModel table, PaymentViewModel payment)
    {
        CancelPaidTimer();
        DetachPayment();
        _table = table;
        _payment = payment;
        _receipt = null;
        _stage = "paying";
        // DetachPayment ran just before, so only this payment's handler is attached.
        payment.PropertyChanged += OnPaymentChanged;
        Rebuild();
    }

    /// <summary>
    /// Сбрасывает дисплей в idle; показ чека при этом не прерывается.
    /// </summary>
    public void Clear()
    {
        DetachPayment();
        // A receipt being shown stays until its hold expires, but the payment is still detached
        // first.
        if (_stage == "paid")
            return;
        _table = null;
        _receipt = null;
        _stage = "idle";
        Rebuild();
    }

    private void OnOrderChanged(object? sender, string key)
    {
        // There are no order updates in idle, and none in paid, because the receipt snapshot must
        // not change while it is shown.
        if (_table == null || _stage == "idle" || _stage == "paid")
            return;
        if (!string.Equals(TableOrderStore.KeyOf(_table), key, StringComparison.Ordinal))
            return;
        // The rebuild is posted to the UI thread instead of running inline.
        UiThread.Post(Rebuild);
    }

    private void OnPaymentChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_payment == null)
            return;
        switch (e.PropertyName)
        {
            // When Receipt becomes null, no case matches and nothing happens.
            case nameof(PaymentViewModel.Receipt)
                when _payment.Receipt is { } receipt:
                ShowPaid(receipt);
                break;
            case nameof(PaymentViewModel.Method):
            case nameof(PaymentViewModel.DiscountPercent):
            case nameof(PaymentViewModel.Subtotal):
            case nameof(PaymentViewModel.IsLoading):
                // The payment stays attached during paid, so this guard stops these properties
                // from overwriting the receipt view.
                if (_stage == "paying")
                    Rebuild();
                break;
        }
    }

    /// <summary>
    /// Оплата пробита: показываем чек и через PaidHold возвращаемся в idle.
    /// </summary>
    private void ShowPaid(PaymentResult receipt)
    {
        _receipt = receipt;
        _stage = "paid";
        Rebuild();
        // A second receipt cancels the first hold, so the 5 s restart from the newest receipt.
        CancelPaidTimer();
        var timer = new CancellationTokenSource();
        _paidTimer = timer;
        _ = HoldPaidAsync(timer);
    }

    private async Task HoldPaidAsync(CancellationTokenSource timer)
    {
        try { await Task.Delay(PaidHold, timer.Token); }
        catch (OperationCanceledException) { return; }

        UiThread.Post(() =>
        {
            // The token identity check drops a stale callback. This covers the case where
            // ShowOrder, ShowPaying or another receipt replaced the timer after the delay ended
            // but before this post ran.
            if (_disposed || _paidTimer != timer || _stage != "paid") return;
            _paidTimer = null;
            _table = null;
            _receipt = null;
            _stage = "idle";
            Rebuild();
        });
    }

    private void CancelPaidTimer()
    {
        _paidTimer?.Cancel();
        _paidTimer?.Dispose();
        _paidTimer = null;
    }

    private void DetachPayment()
    {
        if (_payment != null)
            _payment.PropertyChanged -= OnPaymentChanged;
        _payment = null;
    }

    /// <summary>
    /// Сменился режим дисплея; в режиме Broadcast текущий снимок публикуется заново.
    /// </summary>
    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppSettings.CustomerDisplayMode)) return;
        OnPropertyChanged(nameof(Mode));
        // Only a switch into Broadcast republishes. It sends the current snapshot without waiting
        // for the next change.
        if (Mode == CustomerDisplayMode.Broadcast) SchedulePublish();
    }

    /// <summary>
    /// Пересчитывает снимок, уведомляет окно и планирует публикацию.
    /// </summary>
    private void Rebuild()
    {
        // After Dispose, State keeps its last value and Changed no longer fires.
        if (_disposed) return;
        State = Build();
        Changed?.Invoke();
        SchedulePublish();
    }

    private CustomerDisplayStateDto Build()
    {
        if (_stage == "idle")
            return CustomerDisplayStateDto.Idle;

        var lines = new List<CustomerDisplayLineDto>();
        // In order and paid, the subtotal is the sum of the rounded line totals. In paying, it can
        // be replaced by the payment's own subtotal.
        long subtotalK = 0;
        if (_table is { } t)
            foreach (var l in _orders.Lines(t))
            {
                var totalK = ToKopecks(l.Subtotal);
                long? discountK = null;
                // A line gets a discount only if the dish has a discounted price and a base price.
                // For example, base 250.00, price 200.00 and quantity 3 give 150.00, which is
                // 15000 kopecks. Otherwise Discount stays null.
                if (_catalog.DishById(l.DishId) is { HasDiscountedPrice: true } dish
                    && dish.BasePrice is { } basePrice)
                    discountK = ToKopecks((basePrice - dish.Price) * l.Quantity);
                lines.Add(new CustomerDisplayLineDto
                {
                    Name = l.Name,
                    Qty = l.Quantity,
                    UnitPrice = ToKopecks(l.UnitPrice),
                    Total = totalK,
                    Discount = discountK,
                    Modifiers = l.HasModifiers
                        ? l.Modifiers.Select(m => m.Name).ToList()
                        : null,
                });
                subtotalK += totalK;
            }

        long discountAmountK = 0;
        long totalKopecks = subtotalK;
        string? method = null;
        string? message = null;
        if (_stage == "paying" && _payment is { } p)
        {
            // A zero subtotal from the payment, for example while it is still loading, keeps the
            // sum taken from the order lines.
            if (p.Subtotal > 0m)
                subtotalK = ToKopecks(p.Subtotal);
            discountAmountK = ToKopecks(p.DiscountAmount);
            totalKopecks = ToKopecks(p.PayableTotal);
            method = PaymentMethods.ApiValue(p.Method);
        }
        else if (_stage == "paid" && _receipt is { } r)
        {
            totalKopecks = ToKopecks(r.Total);
            // The receipt has no discount field here, so the discount is derived. For example,
            // subtotal 100000 and total 90000 give 10000. The clamp keeps it at 0 when the receipt
            // total is larger.
            discountAmountK = Math.Max(0, subtotalK - totalKopecks);
            method = PaymentMethods.ApiValue(r.Method);
            message = "Спасибо! Ждём вас снова";
        }

        return new CustomerDisplayStateDto
        {
            Stage = _stage,
            Lines = lines,
            Subtotal = subtotalK,
            Discount = discountAmountK,
            Total = totalKopecks,
            TableName = _table?.TableTitle,
            PaymentMethod = method,
            QrPayload = null,
            Message = message,
        };
    }

    /// <summary>
    /// Rounds half away from zero, for example 12.345 → 1234.5 → 1235 and −0.005 → −0.5 → −1.
    /// </summary>
    private static long ToKopecks(decimal rub)
        => (long)Math.Round(rub * 100, 0, MidpointRounding.AwayFromZero);

    #region Publish → broadcast

    /// <summary>
    /// Задержка публикации: серия изменений заказа уходит на сервер одним снимком.
    /// </summary>
    private static readonly TimeSpan PublishDebounce = TimeSpan.FromMilliseconds(300);

    /// <summary>Сколько чек держится на экране до возврата в idle.</summary>
    private static readonly TimeSpan PaidHold = TimeSpan.FromSeconds(5);

    private void SchedulePublish()
    {
        // Outside Broadcast mode, rebuilds only update the local window.
        if (_disposed || Mode != CustomerDisplayMode.Broadcast) return;
        // Each call cancels the pending delay, so a burst of rebuilds less than 300 ms apart ends
        // in one send 300 ms after the last one.
        _publishTimer?.Cancel();
        _publishTimer?.Dispose();
        var timer = new CancellationTokenSource();
        _publishTimer = timer;
        _ = PublishAfterDelayAsync(timer);
    }

    private async Task PublishAfterDelayAsync(CancellationTokenSource timer)
    {
        try { await Task.Delay(PublishDebounce, timer.Token); }
        catch (OperationCanceledException) { return; }

        UiThread.Post(() =>
        {
            // A timer that a later SchedulePublish replaced, or one that fires after Dispose,
            // sends nothing.
            if (_disposed || _publishTimer != timer) return;
            _publishTimer = null;
            _ = PublishAsync();
        });
    }

    /// <summary>
    /// Публикует текущий снимок; если во время отправки он изменился, отправляет ещё раз.
    /// </summary>
    private async Task PublishAsync()
    {
        // A call during an in-flight send only marks it dirty. The running loop then sends State
        // again, which reads the newest snapshot at that moment.
        if (_publishing) { _publishDirty = true; return; }
        _publishing = true;
        try
        {
            do
            {
                _publishDirty = false;
                try
                {
                    await _api.PublishAsync(new PublishDisplayStateRequestDto
                    {
                        Source = _auth.DeviceId is { Length: > 0 } deviceId ? deviceId : null,
                        SourceName = SourceName,
                        State = State,
                    });
                }
                catch (Exception ex)
                {
                    AppLog.Warn("display", "состояние не опубликовалось — " + ex.Message);
                    // A failed send clears the dirty flag, and continue then jumps to the loop
                    // condition, which ends the loop. The snapshot is sent again only after the
                    // next SchedulePublish.
                    _publishDirty = false;
                    continue;
                }
            } while (_publishDirty && !_disposed && Mode == CustomerDisplayMode.Broadcast);
        }
        finally
        {
            // Reset even after an exception, so later calls are not stuck marking dirty forever.
            _publishing = false;
        }
    }

    #endregion

    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        CancelPaidTimer();
        DetachPayment();
        // Cancelling the pending delay stops a queued send. A loop already sending stops after its
        // current send because its condition checks _disposed.
        _publishTimer?.Cancel();
        _publishTimer?.Dispose();
        _publishTimer = null;
        _orders.OrderChanged -= OnOrderChanged;
        _settings.PropertyChanged -= OnSettingsChanged;
    }
}
