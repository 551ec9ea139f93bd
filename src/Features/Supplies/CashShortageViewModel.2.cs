/*
 * Backs the dialog that pauses a submit when a payment is larger than the cash in the register.
 * One constructor serves supply orders through OrderSuppliesFlow and another serves expenses
 * through ExpenseFlow. Each fills in the formatted amounts and the message once. Cancel and
 * Proceed pass on to whichever flow was supplied, checking the order flow first, and Proceed sends
 * the current IsNegativeAllowed value.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core;
using EldeVex.Services;

namespace EldeVex.Features.Supplies;

/// <summary>Gate shown when the payment is larger than the cash in the register.</summary>
public partial class CashShortageViewModel : ObservableObject
{
    private readonly bool isExpense;
    /// <summary>
    /// Both flows start as null despite null!. The flag-only constructor sets neither, and then
    /// Cancel and ProceedAsync do nothing.
    /// </summary>
    private readonly OrderSuppliesFlow flow = null!;
    private readonly ExpenseFlow expenseFlow = null!;
    private IRelayCommand? cancelCommand;
    private IAsyncRelayCommand? proceedCommand;

    /// <summary>The register's balance is already negative on the server.</summary>
    private readonly bool alreadyInDebt;

    /// <summary>
    /// Leaves both flows null and the amounts at their "0.00" defaults. Message stays null despite
    /// its initializer.
    /// </summary>
    public CashShortageViewModel(bool isExpense = false)
    {
        this.isExpense = isExpense;
    }

    public CashShortageViewModel(IReadOnlyList<OrderPosition> positions, int available, int change, bool alreadyInDebt, OrderSuppliesFlow flow)
    {
        this.flow = flow;
        this.alreadyInDebt = alreadyInDebt;
        AvailableFormatted = Format(available);
        AmountFormatted = Format(change);
        // The shortage is available minus change, so it is negative when the payment is larger
        // than the cash: available 300 with change 500 gives -200.
        ShortageFormatted = Format(available - change);
        // Taken from the raw integer: available -50 makes it true, while 0 keeps it false.
        IsAvailableNegative = available < 0;
        Message = Format(ShowCashShortageDialog.BuildMessage(positions, available));
    }

    public CashShortageViewModel(int available, int change, bool alreadyInDebt, ExpenseFlow expenseFlow)
    {
        // Forces expense mode, so ProceedTitle shows the expense label and the order flow stays
        // null.
        isExpense = true;
        this.expenseFlow = expenseFlow;
        this.alreadyInDebt = alreadyInDebt;
        AvailableFormatted = Format(available);
        AmountFormatted = Format(change);
        ShortageFormatted = Format(available - change);
        IsAvailableNegative = available < 0;
        Message = ExpenseSubmitErrors.CashShortageMessage(available, change);
    }

    [ObservableProperty]
    private string message = null!;

    /// <summary>The «Дозволити» switch position.</summary>
    public Action<bool>? NegativeAllowedChanged { get; set; }

    public Action<bool>? ChangeAccepted { get; set; }

    [ObservableProperty]
    private string availableFormatted = "0.00";

    [ObservableProperty]
    private string amountFormatted = "0.00";

    [ObservableProperty]
    private string shortageFormatted = "0.00";

    /// <summary>True when the cash available in the register is negative.</summary>
    [ObservableProperty]
    private bool isAvailableNegative;

    [ObservableProperty]
    private bool isWorking = true;

    [ObservableProperty]
    private bool isNegativeAllowed;

    /// <summary>Second info line under the message when the register is already in debt.</summary>
    public string? AfterPaymentHint =>
        alreadyInDebt
            ? $"Каса буде в мінусі ще глибше інакше — пройшовший рахунки." +
              "\n" + $"Ви усі мусимо перевірити свою касу."
            : null;

    /// <summary>
    /// Fixed at construction by isExpense and never announced, since isExpense cannot change
    /// afterwards.
    /// </summary>
    public string ProceedTitle => isExpense ? "Записати" : "Погодити";

    public IRelayCommand CancelCommand => cancelCommand ??= new RelayCommand(Cancel);

    public IAsyncRelayCommand ProceedCommand => proceedCommand ??= new AsyncRelayCommand(ProceedAsync);

    private void Cancel()
    {
        if (flow is not null)
        {
            // When an order flow is present, only it is cancelled, even if an expense flow were
            // also set.
            flow.CancelCashShortage();
        }
        else
        {
            expenseFlow?.CancelCashShortage();
        }
    }

    /// <summary>«Погодити»: completes the paused submit with the switch position.</summary>
    private async Task ProceedAsync()
    {
        if (flow is not null)
        {
            // Passes the switch position as read at the moment of the tap.
            await flow.CompleteCashShortageAsync(IsNegativeAllowed);
        }
        else if (expenseFlow is not null)
        {
            // Reached only when there is no order flow. With neither flow set, the command
            // finishes without effect.
            await expenseFlow.CompleteCashShortageAsync(IsNegativeAllowed);
        }
    }
}
