/*
 * Tracks the amount entered for one payment method. Each edit is sanitized and reformatted. The
 * owner's callback runs only when the text is already in display form.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;

namespace EldeVex.Features.Payment;

public sealed partial class SplitLineViewModel : ObservableObject
{
    private readonly Action _onChanged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilled))]
    private string _amountText = string.Empty;

    public SplitLineViewModel(PaymentMethod method, Action onChanged)
    {
        _onChanged = onChanged;
        Method = method;
        Title = PaymentMethods.Title(method);
        IconKey = PaymentMethods.IconKey(method);
    }

    public PaymentMethod Method { get; }
    public string Title { get; }
    public string FieldLabel => $"{Title}, {Money.Symbol}";
    public string IconKey { get; }

    public decimal Amount => MoneyInput.Parse(AmountText);
    /// <summary>
    /// IsFilled is parsed from AmountText on each read. The attribute on _amountText raises its
    /// change notice.
    /// </summary>
    public bool IsFilled => Amount > 0m;

    partial void OnAmountTextChanged(string value)
    {
        // Только введённое и нормализованное значение заменяет текущее.
        var shown = MoneyInput.Display(MoneyInput.Sanitize(value));
        if (shown != value)
        {
            // Assigning the reformatted text re-enters this handler with the new value, and that
            // pass is the one that may notify the owner.
            AmountText = shown;
            return;
        }

        _onChanged();
    }
}
