/*
 * Wraps one OrderLine for display in a receipt, deriving its text and flags from that line. Update
 * swaps in a new line and raises change notifications. The generated Increment and Decrement
 * commands pass the line's key to callbacks supplied at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Services;

namespace EldeVex.Features.Menu;

/// <summary>Строка заказа для отображения в чеке.</summary>
public sealed partial class OrderLineViewModel : ObservableObject
{
    private readonly Action<string> _onIncrement;
    private readonly Action<string> _onDecrement;
    private OrderLine _line;

    public OrderLineViewModel(OrderLine line, Action<string> onIncrement, Action<string> onDecrement)
    {
        _line = line;
        _onIncrement = onIncrement;
        _onDecrement = onDecrement;
    }

    public string LineKey => _line.LineKey;
    public string Name => _line.Name;

    /// <summary>Модификаторы + комментарий к позиции, одной строкой.</summary>
    public string ModifiersText => _line.HasModifiers && _line.Comment is { Length: > 0 }
        ? $"{_line.ModifiersText} · {_line.Comment}"
        : _line.Comment is { Length: > 0 } c ? c : _line.ModifiersText;

    /// <summary>
    /// This is also true when only a comment exists, matching ModifiersText, which then shows the
    /// comment alone.
    /// </summary>
    public bool HasModifiers => _line.HasModifiers || _line.Comment is { Length: > 0 };
    public int Quantity => _line.Quantity;
    public string SubtotalFormatted => Money.Rub(_line.Subtotal);

    /// <summary>
    /// Non-breaking spaces keep "3 × price" on one line; a single item has no unit breakdown.
    /// </summary>
    public string? UnitDetail => _line.Quantity > 1
        ? $"{_line.Quantity}\u00A0×\u00A0{Money.Rub(_line.UnitPrice)}"
        : null;

    public bool HasUnitDetail => _line.Quantity > 1;

    /// <summary>
    ///     Обновляет данные строки, сохраняя ту же привязанную запись.
    /// </summary>
    public void Update(OrderLine line)
    {
        // Only quantity and subtotal are compared, so these are the only changes that raise
        // notifications here.
        bool qtyChanged = _line.Quantity != line.Quantity, priceChanged = _line.Subtotal != line.Subtotal;
        // The new line is assigned before notifying so that handlers read the updated values.
        _line = line;
        if (qtyChanged)
        {
            OnPropertyChanged(nameof(Quantity));
        }

        if (priceChanged)
        {
            OnPropertyChanged(nameof(SubtotalFormatted));
        }

        if (qtyChanged || priceChanged)
        {
            OnPropertyChanged(nameof(UnitDetail));
            OnPropertyChanged(nameof(HasUnitDetail));
        }
    }

    /// <summary>
    /// Generates IncrementCommand, which reports this line's key to the owner's callback.
    /// </summary>
    [RelayCommand]
    private void Increment() => _onIncrement(LineKey);

    [RelayCommand]
    private void Decrement() => _onDecrement(LineKey);
}
