using EldeVex.Core.Models;

namespace EldeVex.Core.Services;

/// <summary>Строка заказа: блюдо, цена единицы, количество, модификаторы и секция. ServerItemIds — серверные
/// id строк, Comment — комментарий к строке.</summary>
public sealed record OrderLine(string LineKey, string DishId, string Name,
    decimal UnitPrice, int Quantity, IReadOnlyList<Modifier> Modifiers, string SectionName,
    IReadOnlyList<string>? ServerItemIds = null, string? Comment = null)
{
    /// <summary>
    /// Modifiers are not added here. Example: 120.50 × 3 = 361.50.
    /// </summary>
    public decimal Subtotal => UnitPrice * Quantity;
    /// <summary>
    /// Empty string when there are no modifiers.
    /// </summary>
    public string ModifiersText => string.Join(", ", Modifiers.Select(m => m.Name));
    public bool HasModifiers => Modifiers.Count > 0;
}
