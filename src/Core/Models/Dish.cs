namespace EldeVex.Core.Models;

/// <summary>Блюдо из меню региона с полными мета-полями.</summary>
/// <param name="Id">Уникальный идентификатор блюда.</param>
/// <param name="CategoryId">Идентификатор категории блюда.</param>
/// <param name="Name">Название блюда.</param>
/// <param name="Price">Цена блюда.</param>
/// <param name="Description">Описание блюда.</param>
/// <param name="Weight">Вес или объём (например, «250г»).</param>
/// <param name="SectionName">Название секции/категории (например, «Роллы»).</param>
/// <param name="Modifiers">Спецобозначения блюда (без жиров, без глютена и т.д.).</param>
/// <param name="BasePrice">Базовая цена без скидки (если блюдо со скидкой).</param>
public sealed record Dish(
    string Id,
    string CategoryId,
    string Name,
    decimal Price,
    string Description,
    string Weight,
    string SectionName,
    IReadOnlyList<Modifier> Modifiers,
    decimal? BasePrice = null)
{
    /// <summary>True, если блюдо содержит хотя бы один модификатор.</summary>
    public bool HasModifiers => Modifiers.Count > 0;

    /// <summary>True, если у блюда есть скидочная цена (BasePrice > Price).</summary>
    public bool HasDiscountedPrice => BasePrice.HasValue && BasePrice.Value > Price;
}
