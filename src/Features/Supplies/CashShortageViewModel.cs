using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking;

namespace EldeVex.Features.Supplies;

// Диалог «в кассе не хватает наличных на сумму выплаты или расхода».
// В ящике меньше, чем операция собирается забрать. В диалоге две кнопки:
// отмена и «Провести» — операция уходит с подтверждением.
// Подсказку задаёт вызывающая фича (SupplyHint / ExpenseHint) — один диалог на оба случая.
public sealed partial class CashShortageViewModel : ObservableObject
{
    public const string SupplyHint =
        "Если деньги брали не из ящика, отмените и выберите другой способ оплаты.";

    public const string ExpenseHint =
        "Если деньги брали не из ящика, отмените: такой расход вносит владелец в админке.";

    private readonly Func<Task> _proceed;
    private readonly Action _dismiss;

    // Проводить можно только при явном разрешении: флаг выставляет вызывающая фича.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProceedCommand))]
    private bool _isNegativeAllowed;

    /// <summary>
    /// While IsWorking is true, both Proceed and Cancel are disabled: a second tap cannot submit
    /// twice, and the dialog cannot be dismissed while the operation is running. The Proceed button
    /// title switches to "Проводим…".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProceedTitle))]
    [NotifyCanExecuteChangedFor(nameof(ProceedCommand), nameof(CancelCommand))]
    private bool _isWorking;

    public CashShortageViewModel(KassaCashShortage shortage, Func<Task> proceed, Action dismiss,
                                 string hint = SupplyHint)
    {
        _proceed = proceed;
        _dismiss = dismiss;

        // With no shift number, the message reads just "смены".
        var shift = shortage.ShiftNumber is { } number ? $"смены №{number}" : "смены";
        Message = $"Наличных в кассе {shift} меньше, чем нужно выдать. {hint}";
        AvailableFormatted = Signed(shortage.Available);
        IsAvailableNegative = shortage.Available < 0;
        // Amount and Shortage are formatted without a sign, unlike Available and AfterPayment.
        AmountFormatted = Money.RubFromKopecks(shortage.Amount);
        ShortageFormatted = Money.RubFromKopecks(shortage.Shortage);
        AfterPaymentHint = $"После выплаты в кассе будет {Signed(shortage.AfterPayment)}. " +
                           "Это будет видно в отчёте смены.";
    }

    public string Message { get; }

    public string AvailableFormatted { get; }

    /// Отрицательный «Доступно к выдаче».
    public bool IsAvailableNegative { get; }

    public string AmountFormatted { get; }

    public string ShortageFormatted { get; }

    public string AfterPaymentHint { get; }

    public string ProceedTitle => IsWorking ? "Проводим…" : "Провести";

    [RelayCommand(CanExecute = nameof(CanProceed))]
    private async Task ProceedAsync()
    {
        IsWorking = true;
        // The finally clears IsWorking even when the proceed callback throws, so both buttons are
        // enabled again. The exception still reaches the caller.
        try { await _proceed(); } finally { IsWorking = false; }
    }

    /// <summary>
    /// Requires both the caller's permission flag and no run already in progress.
    /// </summary>
    private bool CanProceed() => IsNegativeAllowed && !IsWorking;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _dismiss();

    private bool CanCancel() => !IsWorking;

    // Копейки со знаком — для «−123,00 ₽»: «Доступно» и остаток после выплаты бывают минусовыми.
    private static string Signed(long kopecks) =>
        kopecks < 0 ? "−" + Money.RubFromKopecks(-kopecks) : Money.RubFromKopecks(kopecks);
}
