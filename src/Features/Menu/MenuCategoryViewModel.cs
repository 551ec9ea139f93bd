using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Models;

namespace EldeVex.Features.Menu;

/// <summary>
/// Категория в рейле карточного каталога: название и сколько в ней блюд.
/// </summary>
public sealed partial class MenuCategoryViewModel : ObservableObject
{
    public MenuCategoryViewModel(Category category, int count)
    {
        Id = category.Id;
        Name = category.Name;
        // Stored without clamping; a negative value counts as no discount, so DiscountSuffix is
        // empty.
        _discountPercent = category.DiscountPercent;
        _count = count;
    }

    public string Id { get; }
    public string Name { get; }

    /// <summary>Скидка категории. 0 — категория без скидки.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDiscount), nameof(DiscountLabel), nameof(DiscountNote), nameof(DiscountSuffix))]
    private int _discountPercent;

    /// <summary>
    /// Everything derived from DiscountPercent must be in its NotifyPropertyChangedFor list.
    /// Example: 5 gives the suffix "  −5 %", with a non-breaking space before the percent sign.
    /// </summary>
    public bool HasDiscount => DiscountPercent > 0;

    /// <summary>"−5%" для плашки-бейджа в рейле.</summary>
    public string DiscountLabel => $"−{DiscountPercent}%";

    /// <summary>"−5 %" для выпадающего списка выбора категории.</summary>
    public string DiscountNote => $"−{DiscountPercent}\u00A0%";

    /// <summary>
    /// "  −5 %" или пусто — суффикс к названию категории в выпадающем списке.
    /// </summary>
    public string DiscountSuffix => HasDiscount ? "  " + DiscountNote : string.Empty;

    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    private bool _isSelected;
}
