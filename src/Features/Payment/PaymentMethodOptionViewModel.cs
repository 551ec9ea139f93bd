using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Models;

namespace EldeVex.Features.Payment;

/// <summary>
/// Вариант плашки выбора способа оплаты на экране оплаты.
/// </summary>
public sealed partial class PaymentMethodOptionViewModel(PaymentMethod method) : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Title and IconKey are fixed at construction; only IsSelected changes afterward.
    /// </summary>
    public PaymentMethod Method { get; } = method;

    public string Title { get; } = PaymentMethods.Title(method);

    public string IconKey { get; } = PaymentMethods.IconKey(method);
}
