/*
 * Holds one preset cash amount with its display title, plus a selection flag that raises change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Formatting;

namespace EldeVex.Features.Payment;

/// <summary>
/// Быстрый чип отсчёта внесённой суммы.
/// </summary>
public sealed partial class CashChipViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a notifying IsSelected property from this field.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public CashChipViewModel(decimal amount, bool isExact)
    {
        Amount = amount;
        // An exact chip shows the fixed label "Без сдачи" instead of its amount, which is
        // formatted otherwise.
        Title = isExact ? "Без сдачи" : Money.Rub(amount);
    }

    /// <summary>Сумма чипа.</summary>
    public decimal Amount { get; }

    public string Title { get; }
}
