/*
 * Drives the detail view of one purchase order. It derives display text from `Order` and lets the
 * user pick a payment source, receive the order into stock, or cancel it. Most display properties
 * are computed from `Order` on each read, so `OnOrderChanged` must raise a notification for each
 * of them whenever a server response replaces `Order`. The payment choices depend on whether the
 * shift is open: the constructor subscribes to `ShiftStore.PropertyChanged`, and `Dispose` must be
 * called to unsubscribe. A receive that pays from the till can hit a cash shortage, which opens a
 * prompt that can retry while allowing negative cash.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;
using EldeVex.Features.Shift;
using EldeVex.Features.Supplies;

namespace EldeVex.Features.Store;

public sealed partial class PurchaseOrderDetailViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Supplies the Russian month names for the dates in `Summary` and `Meta`.
    /// </summary>
    private static readonly System.Globalization.CultureInfo RuCulture =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    private readonly StoreStore _store;
    private readonly ShiftStore _shift;
    /// <summary>
    /// Invoked after a successful cancel and by `Close`.
    /// </summary>
    private readonly Action _onClose;
    /// <summary>
    /// Optional; when it is null, payments made from the drawer are not passed on.
    /// </summary>
    private readonly ShiftFiscal? _fiscal;

    /// <summary>
    /// Replaced by the order that the server returns after a receive or cancel; each assignment
    /// runs `OnOrderChanged`.
    /// </summary>
    [ObservableProperty]
    private PurchaseOrderDto _order;

    [ObservableProperty]
    private SupplyPaymentSource _paymentSource = SupplyPaymentSource.External;

    [ObservableProperty]
    private bool _isWorking;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isCancelConfirmVisible;

    [ObservableProperty]
    private CashShortageViewModel? _cashShortage;

    [ObservableProperty]
    private bool _isCashShortageVisible;

    public PurchaseOrderDetailViewModel(
        PurchaseOrderDto order,
        StoreStore store,
        ShiftStore shift,
        Action onClose,
        ShiftFiscal? fiscal = null)
    {
        _order = order;
        _store = store;
        _shift = shift;
        _onClose = onClose;
        _fiscal = fiscal;
        // Fills `PaymentOptions` for the current shift state before the view binds, so the list
        // starts populated.
        SyncPaymentOptions();
        _shift.PropertyChanged += OnShiftChanged;
    }

    public ObservableCollection<SupplyPaymentOption> PaymentOptions { get; } = new();

    public bool HasError => Error is not null;

    public string TotalFormatted => Money.RubFromKopecks(Order.TotalCost);

    public string Status => Order.Status;

    public string Summary =>
        $"{Order.Items.Count} поз. · {Order.CreatedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm", RuCulture)}";

    public string ItemsTitle => $"Позиции · {Order.Items.Count}";

    /// <summary>
    /// Builds a new list of rows on every read.
    /// </summary>
    public List<PurchaseItemRow> Items =>
        Order.Items.Select(item => new PurchaseItemRow(item)).ToList();

    public List<PurchaseMetaRow> Meta => BuildMeta(Order);

    public string SupplierTitle => PurchaseTitles.Supplier(Order.Supplier?.Name);

    public string DateText => RuFormat.DateTimeLong(Order.CreatedAt);

    public string ItemsNote =>
        $"{Order.Items.Count} {Plural.Pick(Order.Items.Count, "позиция", "позиции", "позиций")}";

    /// <summary>
    /// Drops the three rows shown elsewhere in the view. They are matched by their literal titles,
    /// so renaming a title in `BuildMeta` requires the same change here.
    /// </summary>
    public List<PurchaseMetaRow> Facts =>
        Meta.Where(row => row.Title is not ("Поставщик" or "Статус" or "Оформлен")).ToList();

    /// <summary>
    /// An error appears either beside the receive action, while receiving is still possible, or
    /// inline otherwise, never in both places.
    /// </summary>
    public bool HasInlineError => HasError && !CanReceive;
    public bool HasReceiveError => HasError && CanReceive;

    private bool IsReceived => Order.SupplyId is not null;

    /// <summary>
    /// Also requires that no supply exists yet, so an order whose status stays receivable after
    /// receipt cannot be received twice.
    /// </summary>
    public bool CanReceive =>
        PurchaseOrderStatuses.IsReceivable(PurchaseOrderStatuses.Parse(Order.Status)) && !IsReceived;

    public bool CanCancel => PurchaseOrderStatuses.IsCancellable(PurchaseOrderStatuses.Parse(Order.Status));

    public string ReceiveTitle => IsWorking ? "Принимаем…" : "Принять на склад";

    public string CancelTitle => IsWorking ? "Отменяем…" : "Отменить заказ";

    public string CancelPrompt => "Отменить заказ у «" + PurchaseTitles.Supplier(Order.Supplier?.Name) + "»?";

    public string ReceiveHint => _shift.IsOpen
        ? "Приёмка создаст поставку на складе и спишет оплату выбранным способом."
        : "«Из кассы» появится, когда откроете смену: без смены нет кассы, из которой платить.";

    /// <summary>
    /// Every property that reads `Order` needs a line here, or the view keeps showing values from
    /// the old order.
    /// </summary>
    partial void OnOrderChanged(PurchaseOrderDto value)
    {
        OnPropertyChanged(nameof(TotalFormatted));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ItemsTitle));
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(Meta));
        OnPropertyChanged(nameof(CanReceive));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CancelPrompt));
        OnPropertyChanged(nameof(SupplierTitle));
        OnPropertyChanged(nameof(DateText));
        OnPropertyChanged(nameof(ItemsNote));
        OnPropertyChanged(nameof(Facts));
        OnPropertyChanged(nameof(HasInlineError));
        OnPropertyChanged(nameof(HasReceiveError));
    }

    partial void OnPaymentSourceChanged(SupplyPaymentSource value) => SyncPaymentOptions();

    partial void OnIsWorkingChanged(bool value)
    {
        OnPropertyChanged(nameof(ReceiveTitle));
        OnPropertyChanged(nameof(CancelTitle));
    }

    partial void OnErrorChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(HasInlineError));
        OnPropertyChanged(nameof(HasReceiveError));
    }

    [RelayCommand]
    private void SelectPayment(SupplyPaymentOption? option)
    {
        if (option is null) return;
        PaymentSource = option.Source;
    }

    [RelayCommand]
    private async Task ReceiveAsync()
    {
        // Ignores presses while a request is running or while the shortage prompt is open, because
        // the prompt handles the retry.
        if (IsWorking || IsCashShortageVisible) return;
        await SendReceiveAsync(PaymentSource, allowNegativeCash: false);
    }

    private async Task SendReceiveAsync(SupplyPaymentSource source, bool allowNegativeCash)
    {
        // Clears any earlier error at the start of each attempt, including a retry started from
        // the shortage prompt.
        IsWorking = true;
        Error = null;
        try
        {
            var receivedOrder = await _store.ReceiveAsync(
                Order.Id,
                SupplyPaymentSources.ApiValue(source),
                allowNegativeCash);
            // `Order` is assigned before the fiscal call, so the amount and supplier name passed
            // there come from the received order.
            Order = receivedOrder;
            IsCashShortageVisible = false;
            // Records a drawer payout only after the server has accepted a receive paid from the
            // till.
            if (source == SupplyPaymentSource.KassaCash)
            {
                _fiscal?.PaidFromDrawer(
                    Order.TotalCost,
                    ShiftFiscal.SupplyNote(Order.Supplier?.Name));
            }
        }
        catch (Exception ex) when (
            !allowNegativeCash
            && KassaCashShortage.TryFrom(ex, out var shortage))
        {
            // The retry callback repeats the same source with negative cash allowed. It calls
            // `SendReceiveAsync` directly, which bypasses the guard in `ReceiveAsync` that would
            // reject the call while the prompt is visible.
            CashShortage = new CashShortageViewModel(
                shortage,
                () => SendReceiveAsync(source, allowNegativeCash: true),
                () => IsCashShortageVisible = false,
                "Если деньги брали не из ящика, отмените и выберите другой способ оплаты."
            );
            IsCashShortageVisible = true;
        }
        catch (Exception ex)
        {
            // Hides the prompt so that a failed retry shows as an ordinary error.
            IsCashShortageVisible = false;
            Error = ex.Message;
        }
        finally
        {
            IsWorking = false;
        }
    }

    [RelayCommand]
    private void RequestCancel() => IsCancelConfirmVisible = true;

    [RelayCommand]
    private void DismissCancel() => IsCancelConfirmVisible = false;

    [RelayCommand]
    private async Task ConfirmCancelAsync()
    {
        // Closes the confirmation first, even when the call then returns early because a request
        // is already running.
        IsCancelConfirmVisible = false;
        if (IsWorking) return;
        IsWorking = true;
        Error = null;
        try
        {
            // The view closes only on success; on failure it stays open and shows `Error`.
            Order = await _store.CancelAsync(Order.Id);
            _onClose();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsWorking = false;
        }
    }

    [RelayCommand]
    private void Close() => _onClose();

    /// <summary>
    /// Without this call, `ShiftStore` keeps a reference to this view model through the event
    /// handler.
    /// </summary>
    public void Dispose() => _shift.PropertyChanged -= OnShiftChanged;

    private void OnShiftChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means that all properties changed, so it is handled like a change
        // to `IsOpen`.
        if (e.PropertyName is not (nameof(ShiftStore.IsOpen) or null)) return;
        // Falls back to `External` before the options are rebuilt, so the selection never points
        // at an option that has been removed.
        if (SupplyPaymentSources.NeedsOpenShift(PaymentSource) && !_shift.IsOpen)
            PaymentSource = SupplyPaymentSource.External;
        SyncPaymentOptions();
        OnPropertyChanged(nameof(ReceiveHint));
    }

    private void SyncPaymentOptions()
    {
        // Cash from the till is offered only while a shift is open.
        var sources = _shift.IsOpen
            ? new[]
            {
                SupplyPaymentSource.External,
                SupplyPaymentSource.KassaCash,
                SupplyPaymentSource.None
            }
            : new[]
            {
                SupplyPaymentSource.External,
                SupplyPaymentSource.None
            };

        // The two sets differ in length, so the count shows which set is present. For example,
        // when the shift opens, 2 ≠ 3 and the list is rebuilt with three options; when nothing
        // changes, the existing option objects are kept.
        if (PaymentOptions.Count != sources.Length)
        {
            PaymentOptions.Clear();
            foreach (var source in sources)
                PaymentOptions.Add(new SupplyPaymentOption(source));
        }

        // Marks exactly the option that matches `PaymentSource` as selected.
        foreach (var option in PaymentOptions)
            option.IsSelected = option.Source == PaymentSource;
    }

    private static List<PurchaseMetaRow> BuildMeta(PurchaseOrderDto order)
    {
        // Four rows are always present; `Facts` filters out the first three by title.
        var rows = new List<PurchaseMetaRow>
        {
            new("Поставщик", PurchaseTitles.Supplier(order.Supplier?.Name)),
            new("Статус", PurchaseOrderStatuses.TitleOrRaw(order.Status)),
            new("Оформлен", order.CreatedAt.ToLocalTime().ToString("d MMMM yyyy 'г.', HH:mm", RuCulture)),
            new("Оплата", StoreFormat.PaymentTerms(order.PaymentTerms))
        };

        // Optional rows are added only when their text is not blank, and they are shown trimmed.
        if (!string.IsNullOrWhiteSpace(order.ContactPhone))
            rows.Add(new PurchaseMetaRow("Телефон", order.ContactPhone.Trim()));
        if (!string.IsNullOrWhiteSpace(order.DeliveryAddress))
            rows.Add(new PurchaseMetaRow("Адрес", order.DeliveryAddress.Trim()));
        if (!string.IsNullOrWhiteSpace(order.Comment))
            rows.Add(new PurchaseMetaRow("Комментарий", order.Comment.Trim()));
        // This row appears once the order has a `SupplyId`, the same condition that disables
        // receiving.
        if (order.SupplyId is not null)
            rows.Add(new PurchaseMetaRow("Склад", "Принято на склад"));

        return rows;
    }
}
