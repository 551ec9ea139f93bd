using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core;
using EldeVex.Models;
using EldeVex.Services;
using Avalonia.Controls;

namespace EldeVex.Features.Supplies;

/// <summary>
/// Витрата — cash out of the register for a supplier not yet in the system.
/// </summary>
public partial class ExpenseViewModel : ObservableObject
{
    private IRelayCommand? cancelCommand;
    private IAsyncRelayCommand? submitCommand;

    /// <summary>Raised when the register turns out to be already in debt.</summary>
    public Action<bool>? AlreadyInDebtChanged { get; set; }

    /// <summary>True while a shortage-dependent submit is paused on the cash-shortage step.</summary>
    public bool IsCashShortageVisible => AmountText.TryMoney(out var amount) && ShortageFor(amount) > 0;

    public string Title { get; } = "Витрата";

    [ObservableProperty]
    private bool isSubmitting;

    [ObservableProperty]
    private bool showShiftWarning;

    [ObservableProperty]
    private string name = "";

    /// <summary>
    /// Every edit re-evaluates IsCashShortageVisible. Text that does not parse as money hides the
    /// shortage step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCashShortageVisible))]
    private string amountText = "";

    public string CurrencySign { get; } = "грн";

    [ObservableProperty]
    private string categoryHint = "";

    public ObservableCollection<ExpenseCategoryOption> Categories { get; } = [];

    [ObservableProperty]
    private ExpenseCategoryOption? selectedCategory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? errorMessage;

    /// <summary>
    /// False for both null and empty messages.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public string SubmitTitle { get; } = "Записати";

    public IRelayCommand CancelCommand => cancelCommand ??= new RelayCommand(Cancel);

    /// <summary>
    /// Built lazily on first access and then reused. The toolkit ignores a second submit while the
    /// first is still running.
    /// </summary>
    public IAsyncRelayCommand SubmitCommand => submitCommand ??= new AsyncRelayCommand(SubmitAsync);
}
