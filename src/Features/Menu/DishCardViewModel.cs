using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;

namespace EldeVex.Features.Menu;

/// <summary>
/// Блюдо в карточном каталоге: фото, название, цена, количество и скидка
/// категории, если она задана.
/// </summary>
public sealed partial class DishCardViewModel : ObservableObject
{
    public DishCardViewModel(Dish dish, int quantity, int categoryDiscountPercent = 0)
    {
        Dish = dish;
        // The field is set directly, so construction raises no PropertyChanged.
        _quantity = quantity;
        // Отрицательное значение считаем отсутствием скидки.
        DiscountPercent = Math.Max(0, categoryDiscountPercent);
    }

    public Dish Dish { get; }

    public string Id => Dish.Id;
    public string Name => Dish.Name;

    /// <summary>Итоговая цена с учётом скидки категории (если есть).</summary>
    public string PriceFormatted => Money.Rub(Dish.Price);

    /// <summary>Процент скидки категории. 0 — скидки нет.</summary>
    public int DiscountPercent { get; }
    /// <summary>
    /// DiscountPercent is fixed at construction, so the badge never changes on an existing card.
    /// </summary>
    public bool HasDiscount => DiscountPercent > 0;

    /// <summary>"−5%" (типографский минус) для плашки на карточке.</summary>
    public string DiscountLabel => $"−{DiscountPercent}%";

    /// <summary>"−5 %" для пометок в списках (меню, выбор блюд) — там суффиксом, с пробелом.</summary>
    public string DiscountNote => $"−{DiscountPercent}\u00A0%";

    /// <summary>Была ли цена до скидок — если да, показываем её зачёркнутой.</summary>
    public bool HasBasePrice => Dish.HasDiscountedPrice;
    public string BasePriceFormatted => Dish.BasePrice is { } basePrice ? Money.Rub(basePrice) : string.Empty;

    public string? Weight => Dish.Weight;
    /// <summary>
    /// A whitespace-only weight counts as absent, though Weight still returns it as is.
    /// </summary>
    public bool HasWeight => !string.IsNullOrWhiteSpace(Dish.Weight);
    public bool HasModifiers => Dish.HasModifiers;
    public bool HasDetails => HasWeight || HasModifiers;
    public bool HasWeightAndModifiers => HasWeight && HasModifiers;

    public bool IsInOrder => Quantity > 0;
    public string QuantityLabel => $"×{Quantity}";

    /// <summary>
    /// Changing Quantity also raises IsInOrder and QuantityLabel; any new property derived from
    /// Quantity must be added to this list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInOrder), nameof(QuantityLabel))]
    private int _quantity;
}
