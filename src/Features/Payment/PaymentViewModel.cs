/*
 * Drives a table's payment screen: it loads the order lines from TableOrderStore, offers the
 * configured methods, discount chips and cash chips, and derives the payable total, change and
 * mixed-split remainder from the subtotal, discount and entered amounts. Derived values refresh
 * through property-change notifications, and a CanPay notification also refreshes the problem
 * text. PayAsync runs in a fixed order: the card on the terminal if there is a card share not yet
 * charged, then the fiscal sale when a checkout is active, then the server payment. A successful
 * payment raises Closed with the receipt, and Back raises it with null. ActivateAsync must run
 * first, because IsLoading starts true and blocks paying; Release makes late answers be ignored.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Acquiring;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;
using EldeVex.Features.Hall;

namespace EldeVex.Features.Payment;

/// <summary>
/// Экран оплаты стола: способ оплаты, скидка, внесённые наличные и сдача, разбивка смешанной
/// оплаты; карта — через терминал, чек — через ФР, оплата — на сервер (или в очередь).
/// </summary>
public sealed partial class PaymentViewModel : ObservableObject
{
    /// <summary>Шаг чипов скидки, в процентах.</summary>
    private const int DiscountStep = 5;

    /// <summary>Купюры, до которых округляются чипы внесённых наличных.</summary>
    private static readonly decimal[] CashSteps = [100m, 500m, 1000m, 5000m];

    private readonly TableOrderStore _orders;
    private readonly int _maxDiscount;
    private readonly AcquiringSettingsDto? _acquiring;
    private readonly FiscalCheckout? _fiscal;
    /// <summary>
    /// Once true, later attempts on this screen skip the terminal, so a retry after a fiscal or
    /// server failure does not charge the card again.
    /// </summary>
    private bool _cardCharged;
    /// <summary>
    /// Grows with every terminal purchase and gives each one its own operation id suffix.
    /// </summary>
    private int _cardAttempts;
    /// <summary>
    /// Set by Release; code that resumes after an await checks it and returns without touching the
    /// screen.
    /// </summary>
    private bool _released;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCash), nameof(IsMixed), nameof(ReceiptParts), nameof(CanPay))]
    private PaymentMethod _method = PaymentMethod.Cash;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiscountAmount), nameof(PayableTotal), nameof(DiscountText), nameof(PayableText),
        nameof(CashGivenText), nameof(Change), nameof(ChangeText), nameof(SplitRemaining), nameof(SplitRemainingText), nameof(ReceiptParts), nameof(CanPay))]
    private int _discountPercent;

    /// <summary>
    /// Written only by Reload, from the store's total; each change also rebuilds the cash chips
    /// through OnSubtotalChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiscountAmount), nameof(PayableTotal), nameof(SubtotalText), nameof(DiscountText),
        nameof(PayableText), nameof(CashGivenText), nameof(Change), nameof(ChangeText), nameof(SplitRemaining), nameof(SplitRemainingText),
        nameof(ReceiptParts), nameof(CanPay))]
    private decimal _subtotal;

    /// <summary>
    /// Kept as raw text; CashReceived parses it, so empty or unparsable input counts as whatever
    /// MoneyInput.Parse returns for it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CashReceived), nameof(Change), nameof(ChangeText), nameof(CashGivenText),
        nameof(ReceiptParts), nameof(CanPay))]
    private string _cashReceivedText = string.Empty;

    /// <summary>
    /// Starts true, so CanPay stays false and PayAsync returns until ActivateAsync has loaded the
    /// order.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPay))]
    private bool _isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPay))]
    private bool _isProcessing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError), nameof(PayText))]
    private string? _error;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReceipt))]
    private PaymentResult? _receipt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTerminal))]
    private TerminalSessionViewModel? _terminal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFiscalWait))]
    private FiscalWaitViewModel? _fiscalWait;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPending))]
    private FiscalPendingBanner? _pending;

    [ObservableProperty]
    private bool _canSkipReceipt;

    public PaymentViewModel(TableOrderStore orders, PaymentSettingsStore paymentSettings, TableViewModel table,
        int maxDiscount, AcquiringSettingsDto? acquiring, FiscalCheckout? fiscal)
    {
        _orders = orders;
        Table = table;
        // A negative limit is treated as 0, which leaves only the 0 % chip.
        _maxDiscount = Math.Max(maxDiscount, 0);
        _acquiring = acquiring;
        _fiscal = fiscal;
        foreach (var method in MethodsOf(paymentSettings.Methods))
            MethodOptions.Add(new PaymentMethodOptionViewModel(method));
        // One split line per offered method except Mixed itself, so the split can only use methods
        // the venue has enabled.
        foreach (var method in MethodOptions.Select(o => o.Method).Where(m => m != PaymentMethod.Mixed))
            SplitLines.Add(new SplitLineViewModel(method, OnSplitChanged));
        foreach (var percent in DiscountSteps(_maxDiscount))
            DiscountChips.Add(new DiscountChipViewModel(percent));
        // Assigned to the backing field, so no change notifications or change handlers run during
        // construction; Cash is used only when no options exist.
        _method = MethodOptions.Count > 0 ? MethodOptions[0].Method : PaymentMethod.Cash;
        // Marks the first method and the 0 % chip as selected, to match the initial state.
        MarkSelection();
    }

    /// <summary>Оплата закрыта: с результатом, или <c>null</c>, когда кассир вернулся без оплаты.</summary>
    public event EventHandler<PaymentResult?>? Closed;

    public TableViewModel Table { get; }

    public string Title => "Оплата · " + Table.TableTitle;

    public ObservableCollection<OrderLine> Lines { get; } = new();
    public ObservableCollection<PaymentMethodOptionViewModel> MethodOptions { get; } = new();
    public ObservableCollection<DiscountChipViewModel> DiscountChips { get; } = new();
    public ObservableCollection<CashChipViewModel> CashChips { get; } = new();
    public ObservableCollection<SplitLineViewModel> SplitLines { get; } = new();

    public bool IsCash => Method == PaymentMethod.Cash;
    public bool IsMixed => Method == PaymentMethod.Mixed;
    /// <summary>
    /// A single chip means only 0 % is available, so the discount row has nothing to offer.
    /// </summary>
    public bool HasDiscounts => DiscountChips.Count > 1;
    public bool HasError => Error is not null;
    public bool HasReceipt => Receipt is not null;
    public bool HasTerminal => Terminal is not null;
    public bool HasFiscalWait => FiscalWait is not null;
    public bool HasPending => Pending is not null;

    /// <summary>Скидка кассира — тот же расчёт, что в чеке.</summary>
    public decimal DiscountAmount => MenuDiscounts.CashierDiscount(Subtotal, DiscountPercent);

    /// <summary>
    /// Taken from FiscalCheckout.PayableOf, so the screen and the fiscal draft use the same payable
    /// figure.
    /// </summary>
    public decimal PayableTotal => FiscalCheckout.PayableOf(Subtotal, DiscountPercent);

    /// <summary>Внесено наличными; пусто — без сдачи.</summary>
    public decimal CashReceived => MoneyInput.Parse(MoneyInput.Sanitize(CashReceivedText));

    /// <summary>
    /// Never negative: entering less than the payable gives 0 here, and Problem reports the
    /// shortfall.
    /// </summary>
    public decimal Change => Math.Max(0m, CashReceived - PayableTotal);

    /// <summary>Сколько ещё не разложено по способам смешанной оплаты (отрицательное — перебор).</summary>
    public decimal SplitRemaining => PayableTotal - SplitLines.Sum(l => l.Amount);

    public string SubtotalText => Money.Rub(Subtotal);
    public string DiscountText => DiscountAmount > 0 ? "−" + Money.Rub(DiscountAmount) : Money.Rub(0m);
    public string PayableText => Money.Rub(PayableTotal);
    /// <summary>
    /// With nothing entered the cashier is taken to hand over exactly the payable amount.
    /// </summary>
    public string CashGivenText => Money.Rub(CashReceived > 0 ? CashReceived : PayableTotal);
    public string ChangeText => Money.Rub(Change);
    public string SplitRemainingText => Money.Rub(Math.Abs(SplitRemaining));

    /// <summary>Платёжная часть чека, как её видит кассир.</summary>
    public IReadOnlyList<ReceiptPart> ReceiptParts => PartsOf(Method, PayableTotal, CashReceived, Split(), MethodOptions);

    /// <summary>
    /// Lines.Count has no notification of its own, so Reload raises CanPay explicitly after
    /// refilling the lines.
    /// </summary>
    public bool CanPay => !IsLoading && !IsProcessing && Lines.Count > 0 && Problem() is null;

    /// <summary>Почему «Пробить» недоступна; <c>null</c> — сумма в порядке.</summary>
    public string? ProblemText => Problem();

    /// <summary>«Осталось разложить» — пока части не больше суммы к оплате; перебор называет <see cref="ProblemText"/>.</summary>
    public bool HasSplitRemaining => IsMixed && SplitRemaining >= 0;

    /// <summary>Кнопка оплаты называется так, как её называет показанное сообщение ФР.</summary>
    public string PayText => Error switch
    {
        FiscalSaleStep.MessageUnknown => "Проверить ещё раз",
        FiscalSaleStep.MessagePaper => "Повторить",
        _ => "Пробить",
    };

    /// <summary>Прочитать заказ стола, подставить параметры прерванной оплаты.</summary>
    public async Task ActivateAsync()
    {
        IsLoading = true;
        // The fiscal checkout is warmed up before the order load, so both can proceed while the
        // store call is awaited.
        _fiscal?.WarmUp();
        var error = await _orders.OpenAsync(Table);
        // If the screen was released during the load, nothing is applied; IsLoading is left true.
        if (_released) return;
        Reload();
        // A load error is shown only when no lines came back; if the store still returned lines,
        // the bill is shown without it.
        if (error is not null && Lines.Count == 0) Error = error;
        // A payment interrupted for this table restores its method, discount, cash and split
        // before the banner is shown.
        if (_fiscal?.PendingFor(TableOrderStore.KeyOf(Table)) is { } pending)
        {
            if (FiscalCheckout.Restored(pending.Params, _maxDiscount, MethodOptions.Any(o => o.Method == PaymentMethod.Card),
                    AcquiringTerminalFactory.RequiresTerminal(_acquiring!)) is { } restored)
                Apply(restored);
            // The banner is given the payable total as converted by FiscalReceiptBuilder.Minor,
            // along with the formatter that turns kopecks back into roubles.
            Pending = FiscalCheckout.PendingBanner(pending, FiscalReceiptBuilder.Minor(PayableTotal), Money.RubFromKopecks);
        }
        IsLoading = false;
    }

    /// <summary>Экран уходит с оболочки: ожидания гасятся, ответы больше не применяются.</summary>
    public void Release()
    {
        // The flag is set first, so continuations still awaiting terminal, fiscal or server
        // answers see it and stop.
        _released = true;
        Terminal?.CancelCommand.Execute(null);
        FiscalWait?.Dispose();
    }

    /// <summary>Всё, что меняет <see cref="CanPay"/>, меняет и то, что экран говорит о сумме.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Every input that affects the sum already notifies CanPay, so only that name is used to
        // refresh these two; their own notifications come back here and stop at this check.
        if (e.PropertyName != nameof(CanPay)) return;
        OnPropertyChanged(nameof(ProblemText));
        OnPropertyChanged(nameof(HasSplitRemaining));
    }

    /// <summary>Знак валюты сменился: пересобрать подписи сумм.</summary>
    public void ApplyCurrencySign()
    {
        // Cash chips are recreated, and every text that holds a money sum is raised again.
        BuildCashChips();
        FiscalWait?.ApplyCurrencySign();
        foreach (var name in new[] { nameof(SubtotalText), nameof(DiscountText), nameof(PayableText), nameof(CashGivenText),
                     nameof(ChangeText), nameof(SplitRemainingText), nameof(ProblemText), nameof(ReceiptParts) })
            OnPropertyChanged(name);
    }

    [RelayCommand]
    private void SelectMethod(PaymentMethodOptionViewModel? option)
    {
        // Ignored while a payment is running, so the method cannot change between the card charge
        // and the server payment.
        if (option is null || IsProcessing) return;
        Method = option.Method;
        // A refusal told of the method left behind, as a new attempt clears it.
        Error = null;
        // A receipt skip was offered only for the failed attempt with the previous method.
        CanSkipReceipt = false;
        MarkSelection();
    }

    /// <summary>Чип скидки или чип внесённых наличных.</summary>
    [RelayCommand]
    private void SelectChip(object? chip)
    {
        if (IsProcessing) return;
        // A discount change rebuilds the cash chips through OnDiscountPercentChanged, because the
        // payable total moves with it.
        if (chip is DiscountChipViewModel discount) DiscountPercent = discount.Percent;
        else if (chip is CashChipViewModel cash) CashReceivedText = MoneyInput.Format(cash.Amount);
        MarkSelection();
    }

    /// <summary>«Без сдачи»: внесено ровно к оплате.</summary>
    [RelayCommand]
    private void ExactCash() => CashReceivedText = MoneyInput.Format(PayableTotal);

    /// <summary>
    /// Exact cash makes Change 0 and leaves the Received and Change lines off the receipt parts,
    /// since received is not greater than payable.
    /// </summary>
    [RelayCommand]
    private void Back()
    {
        // Leaving is blocked mid-payment; a null result tells the listener that nothing was paid.
        if (IsProcessing) return;
        Closed?.Invoke(this, null);
    }

    /// <summary>
    /// Skipping passes the current Error, the fiscal refusal, as its argument before PayAsync
    /// clears Error.
    /// </summary>
    [RelayCommand]
    private Task Pay() => PayAsync(new FiscalAttempt.Normal());

    /// <summary>Провести оплату без чека, когда ФР отказал, а пропуск разрешён.</summary>
    [RelayCommand]
    private Task SkipReceipt() => PayAsync(new FiscalAttempt.Skip("Чек пропущен кассиром", Error));

    private async Task PayAsync(FiscalAttempt attempt)
    {
        // Blocks a second run while one is in progress or while the order is still loading.
        if (IsProcessing || IsLoading) return;
        // A problem found at press time is shown as the error instead of being ignored.
        if (Problem() is { } problem)
        {
            Error = problem;
            return;
        }
        Error = null;
        CanSkipReceipt = false;
        IsProcessing = true;
        try
        {
            // Values are taken once, so every step of this attempt uses the same method, split and
            // amounts even if inputs change during the awaits.
            var method = Method;
            var split = method == PaymentMethod.Mixed ? Split() : (MixedPaymentSplit?)null;
            var payable = PayableTotal;
            // Cash handed over is passed only for a pure cash payment with an amount entered; 0
            // means exactly the payable amount.
            var cash = method == PaymentMethod.Cash && CashReceived > 0 ? CashReceived : 0m;
            // Uses the store's pay request id when it has one, otherwise the table key; the same
            // key feeds the terminal operation id and the fiscal draft.
            var payKey = _orders.PayClientRequestId(Table) ?? TableOrderStore.KeyOf(Table);

            // The card share is the whole payable for Card, or the card part of a split: for a
            // 3000 mixed bill with 1200 on card, 1200 is charged.
            var card = method == PaymentMethod.Card ? payable : split?.Card ?? 0m;
            // On a failed charge ChargeCardAsync has already set Error, and the finally block
            // clears IsProcessing.
            if (card > 0 && !_cardCharged && !await ChargeCardAsync(card, payKey)) return;

            FiscalSaleOutcome? fiscal = null;
            // No fiscal sale runs without an active checkout; fiscal then stays null and the
            // server payment gets no receipt data.
            if (_fiscal is { Active: true } checkout)
            {
                var lines = Lines.ToList();
                var draft = checkout.Compose(TableOrderStore.KeyOf(Table), lines, payKey, _orders.ServerOrderId(Table),
                    _orders.ServerOrderNumber(Table),
                    FiscalCheckout.PlaceOf(Table.Zone.BackendValue(), Table.Number.ToString(CultureInfo.InvariantCulture)),
                    Subtotal, DiscountPercent, method, split, cash, _cardCharged);
                // The wait indicator lives only for RunAsync and is disposed and cleared even if
                // RunAsync throws.
                var wait = FiscalWait = new FiscalWaitViewModel(payable);
                try { fiscal = await checkout.RunAsync(draft, attempt, _cardCharged); }
                finally
                {
                    wait.Dispose();
                    FiscalWait = null;
                }
                // A stopped sale never reaches the server; a charged card stays marked as charged,
                // so the next press goes straight to the fiscal step.
                if (fiscal is FiscalSaleOutcome.Stopped stopped)
                {
                    Error = stopped.Problem.Message;
                    CanSkipReceipt = stopped.Problem.CanSkip;
                    return;
                }
            }

            // Cash share: the whole payable for Cash, the split's cash part for Mixed, otherwise
            // 0.
            var cashPart = method == PaymentMethod.Cash ? payable : split?.Cash ?? 0m;
            var printed = fiscal as FiscalSaleOutcome.Fiscalized;
            // Print data is sent only when the receipt was fiscalized; its flag is true when there
            // is a cash share and the checkout reports DrawerOnFr as false.
            var result = await _orders.PayAsync(Table, method, Subtotal, DiscountPercent, split, cash, fiscal?.Pay,
                printed is null ? null : new FiscalPrint(cashPart > 0 && !_fiscal!.DrawerOnFr));
            // A released screen drops the server's answer entirely.
            if (_released) return;
            if (result.Result is { } paid)
            {
                // A sale that went on without a known receipt (card charged) keeps the receipt's id too.
                if (fiscal?.Pay?.ExternalId is { } receiptId) _fiscal!.PaymentRecorded(receiptId);
                Receipt = paid;
                Closed?.Invoke(this, paid);
                return;
            }
            var error = result.Error ?? "Оплата не проведена";
            // A receipt printed for an order already paid elsewhere is marked orphaned, and its FD
            // number is added to the message.
            if (printed is not null && result.PaidElsewhere)
            {
                _fiscal!.Orphaned(printed.ExternalId, FiscalCheckout.NotePaidElsewhere);
                error += FiscalCheckout.PaidElsewhereNote(printed.Data.FdNumber);
            }
            else if (printed is not null && !result.OrderChanged)
                error = FiscalCheckout.ReceiptNote(true, printed.Data.FdNumber, error);
            // A changed order comes back as the server has it: the bill is shown afresh.
            if (result.OrderChanged || result.PaidElsewhere) Reload();
            Error = error;
        }
        finally
        {
            // Runs on every exit, including the early returns after a failed charge or a stopped
            // fiscal sale.
            IsProcessing = false;
        }
    }

    /// <summary>Карта на терминале. false — не списано, причина в <see cref="Error"/>.</summary>
    private async Task<bool> ChargeCardAsync(decimal amount, string payKey)
    {
        // Without acquiring settings the manual settings are used.
        var settings = _acquiring ?? AcquiringSettingsDto.Manual;
        var terminal = AcquiringTerminalFactory.Create(settings);
        // With no terminal, or none that the settings require, the card counts as charged at once
        // and the cashier's press is the confirmation.
        if (terminal is null || !AcquiringTerminalFactory.RequiresTerminal(settings))
        {
            // The card is run on a terminal not wired to the till: the cashier confirms it by paying.
            _cardCharged = true;
            return true;
        }
        // The terminal session waits TimeoutSec seconds, or 120 when that is not set.
        var session = Terminal = new TerminalSessionViewModel(Money.Rub(amount), settings.NormalizedProvider,
            TimeSpan.FromSeconds(settings.TimeoutSec ?? 120));
        try
        {
            // Every attempt is a new operation on the terminal; a repeat of one key gets its first answer.
            var result = await terminal.PurchaseAsync(amount, payKey + "-" + (++_cardAttempts).ToString(CultureInfo.InvariantCulture),
                session.Token);
            if (!result.Approved)
            {
                Error = "Карта не прошла: " + (result.DeclineReason ?? "отказ терминала");
                return false;
            }
            _cardCharged = true;
            return true;
        }
        catch (OperationCanceledException)
        {
            Error = "Оплата картой отменена";
            return false;
        }
        catch (TerminalException ex)
        {
            Error = ex.Message;
            return false;
        }
        finally
        {
            // Cleared and disposed whatever the outcome, so no terminal panel stays open after a
            // charge attempt.
            Terminal = null;
            session.Dispose();
        }
    }

    /// <summary>Почему оплату сейчас не провести; <c>null</c> — можно.</summary>
    private string? Problem()
    {
        // Cash left empty or at 0 is allowed, meaning exact cash; only a partial amount, such as
        // 1000 toward 1230, blocks payment.
        if (Method == PaymentMethod.Cash && CashReceived > 0 && CashReceived < PayableTotal)
            return "Внесено меньше, чем к оплате";
        // The split must match the payable exactly: for 3000, parts of 1000 and 1500 leave 500 to
        // place, and parts of 2000 and 1500 are 500 over, shown as a positive sum.
        if (Method == PaymentMethod.Mixed && SplitRemaining != 0)
            return SplitRemaining > 0
                ? "Разложите всю сумму: осталось " + SplitRemainingText
                : "Части больше суммы к оплате на " + SplitRemainingText;
        return null;
    }

    private void Reload()
    {
        // Lines are refilled from the store, which also serves the bill again after the server
        // reports a changed or already paid order.
        Lines.Clear();
        foreach (var line in _orders.Lines(Table)) Lines.Add(line);
        // A new subtotal rebuilds the cash chips through OnSubtotalChanged.
        Subtotal = _orders.Total(Table);
        // Raised explicitly: a reload that changes only the lines, with the same total, would
        // otherwise not refresh CanPay, since an equal Subtotal raises no notification.
        OnPropertyChanged(nameof(CanPay));
    }

    private void Apply(RestoredPay restored)
    {
        // A restored method is applied only if it is still offered on this screen.
        if (restored.Method is { } method && MethodOptions.Any(o => o.Method == method)) Method = method;
        DiscountPercent = restored.DiscountPercent;
        if (restored.CashReceived is { } received) CashReceivedText = MoneyInput.Format(received);
        // Each split line gets its restored share as text; methods with no share get a formatted
        // 0.
        if (restored.Split is { } split)
            foreach (var line in SplitLines)
                line.AmountText = MoneyInput.Format(PartOf(split, line.Method));
        MarkSelection();
    }

    /// <summary>Доля способа в смешанной оплате; у смешанной самой — 0.</summary>
    private static decimal PartOf(MixedPaymentSplit split, PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => split.Cash,
        PaymentMethod.Card => split.Card,
        PaymentMethod.Transfer => split.Transfer,
        PaymentMethod.QrCode => split.QrCode,
        _ => 0m,
    };

    private MixedPaymentSplit Split()
    {
        // Sums the lines for each method, so a method not offered on the screen contributes 0.
        decimal Part(PaymentMethod method) => SplitLines.Where(l => l.Method == method).Sum(l => l.Amount);
        return new MixedPaymentSplit(Part(PaymentMethod.Cash), Part(PaymentMethod.Card), Part(PaymentMethod.Transfer),
            Part(PaymentMethod.QrCode));
    }

    /// <summary>
    /// Called by split lines when their amount changes, since those changes do not pass through
    /// this model's own properties.
    /// </summary>
    private void OnSplitChanged()
    {
        OnPropertyChanged(nameof(SplitRemaining));
        OnPropertyChanged(nameof(SplitRemainingText));
        OnPropertyChanged(nameof(ReceiptParts));
        OnPropertyChanged(nameof(CanPay));
    }

    /// <summary>
    /// Cash chips depend on PayableTotal, which moves with both the discount and the subtotal.
    /// </summary>
    partial void OnDiscountPercentChanged(int value) => BuildCashChips();

    partial void OnSubtotalChanged(decimal value) => BuildCashChips();

    private void BuildCashChips()
    {
        CashChips.Clear();
        // An empty or zero payable gives no chips.
        foreach (var (amount, exact) in CashChipAmounts(PayableTotal))
            CashChips.Add(new CashChipViewModel(amount, exact));
    }

    private void MarkSelection()
    {
        // Keeps option and chip highlights in step with Method and DiscountPercent; a discount
        // with no matching chip leaves every chip unselected.
        foreach (var option in MethodOptions) option.IsSelected = option.Method == Method;
        foreach (var chip in DiscountChips) chip.IsSelected = chip.Percent == DiscountPercent;
    }

    /// <summary>Включённые способы заведения; без настроек — наличные и карта. Смешанная — когда способов хотя бы два.</summary>
    internal static IReadOnlyList<PaymentMethod> MethodsOf(IReadOnlyList<PaymentSettingDto> settings)
    {
        // Only enabled settings count; unknown and mixed entries are dropped and duplicates
        // removed, keeping the settings order.
        var methods = settings.Where(s => s.Enabled).Select(s => PaymentMethods.Parse(s.Method))
            .Where(m => m is not (PaymentMethod.Unknown or PaymentMethod.Mixed)).Distinct().ToList();
        if (methods.Count == 0) methods = [PaymentMethod.Cash, PaymentMethod.Card];
        // Mixed is appended last, and only when at least two real methods remain: a single enabled
        // Card gives just Card.
        if (methods.Count > 1) methods.Add(PaymentMethod.Mixed);
        return methods;
    }

    /// <summary>0 %, затем через <see cref="DiscountStep"/> до предела смены, и сам предел.</summary>
    internal static IReadOnlyList<int> DiscountSteps(int max)
    {
        var steps = new List<int> { 0 };
        // Limit 12 gives 0, 5, 10 and then 12; limit 10 gives 0, 5 and then 10, because the loop
        // stops before reaching the limit.
        for (var p = DiscountStep; p < max; p += DiscountStep) steps.Add(p);
        if (max > 0) steps.Add(Math.Min(max, 100));
        return steps;
    }

    /// <summary>«Без сдачи», затем сумма к оплате, округлённая вверх до купюр.</summary>
    internal static IReadOnlyList<(decimal Amount, bool Exact)> CashChipAmounts(decimal payable)
    {
        var chips = new List<(decimal, bool)>();
        // Nothing to hand over, so no chips, not even the exact one.
        if (payable <= 0) return chips;
        chips.Add((payable, true));
        foreach (var step in CashSteps)
        {
            // Payable 1230 gives 1300, 1500, 2000 and 5000 after the exact 1230; payable 1000
            // gives only 5000, since rounding to 100, 500 or 1000 does not exceed it.
            var rounded = Math.Ceiling(payable / step) * step;
            // Equal roundings are kept once: for 450 both 100 and 500 give 500, then 1000 and 5000
            // follow.
            if (rounded > payable && chips.TrueForAll(c => c.Item1 != rounded)) chips.Add((rounded, false));
        }
        return chips;
    }

    internal static IReadOnlyList<ReceiptPart> PartsOf(PaymentMethod method, decimal payable, decimal received,
        MixedPaymentSplit split, IEnumerable<PaymentMethodOptionViewModel> options)
    {
        // A mixed payment lists each offered method with a positive share, in option order, with
        // no change lines.
        if (method == PaymentMethod.Mixed)
            return options.Select(o => (o.Method, Amount: PartOf(split, o.Method)))
                .Where(p => p.Amount > 0)
                .Select(p => new ReceiptPart(PaymentMethods.Title(p.Method), Money.Rub(p.Amount))).ToList();
        var parts = new List<ReceiptPart> { new(PaymentMethods.Title(method), Money.Rub(payable)) };
        // Change lines appear only when more cash was handed over than is payable: 1500 toward
        // 1230 adds a received line of 1500 and a change line of 270.
        if (method == PaymentMethod.Cash && received > payable)
        {
            parts.Add(new ReceiptPart("Получено", Money.Rub(received)));
            parts.Add(new ReceiptPart("Сдача", Money.Rub(received - payable)));
        }
        return parts;
    }
}
