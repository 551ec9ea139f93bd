using CommunityToolkit.Mvvm.ComponentModel;

namespace EldeVex.Features.Payment;

/// <summary>Чип процента скидки в оформлении чека (0% и ручной процент одной строкой).</summary>
public sealed partial class DiscountChipViewModel(int percent) : ObservableObject
{
    public int Percent { get; } = percent;

    /// <summary>
    /// The no-break space keeps the number and "%" together; zero gets its own label.
    /// </summary>
    public string Title { get; } = percent == 0 ? "Без скидки" : $"{percent}\u00A0%";

    [ObservableProperty]
    private bool _isSelected;
}
