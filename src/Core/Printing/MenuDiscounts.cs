using EldeVex.Core.Models;

namespace EldeVex.Core.Printing;

/// <summary>
/// Скидки на чеке: скидка меню (блюдо дешевле своей базовой цены) и скидка кассира
/// в процентах от суммы заказа. Суммы — до копейки, половина копейки — вверх.
/// </summary>
public static class MenuDiscounts
{
    /// <summary>
    /// Проставляет позициям базовую цену блюда из меню, если блюдо сейчас продаётся со
    /// скидкой. Без меню заказ возвращается как есть.
    /// </summary>
    public static ReceiptOrder Annotate(ReceiptOrder order, Func<string, Dish?>? dishById)
    {
        if (dishById is null) return order;
        var changed = false;
        var items = new List<ReceiptItem>(order.Items.Count);
        foreach (var item in order.Items)
        {
            var dish = item.DishId is { Length: > 0 } id ? dishById(id) : null;
            if (dish is { HasDiscountedPrice: true, BasePrice: decimal basePrice } && basePrice > item.Price
                && item.BasePrice != basePrice)
            {
                items.Add(item with { BasePrice = basePrice });
                changed = true;
            }
            else
            {
                items.Add(item);
            }
        }
        return changed ? order.WithItems(items) : order;
    }

    /// <summary>Скидка меню на позицию в процентах от базовой цены; null — скидки нет.</summary>
    public static int? LinePercent(ReceiptItem item)
    {
        if (item.BasePrice is not decimal basePrice || basePrice <= 0 || basePrice <= item.Price) return null;
        var percent = (int)Math.Round((basePrice - item.Price) / basePrice * 100m, MidpointRounding.AwayFromZero);
        return percent > 0 ? percent : null;
    }

    /// <summary>Сколько гость сэкономил на скидках меню по всему заказу.</summary>
    public static decimal MenuSaving(ReceiptOrder order) =>
        order.Items.Sum(item => item.BasePrice is decimal basePrice && basePrice > item.Price
            ? (basePrice - item.Price) * item.Quantity
            : 0m);

    /// <summary>
    /// Скидка кассира в процентах от суммы до неё; null — её нет или процент не
    /// получается целым от 1 до 100.
    /// </summary>
    public static int? CashierPercent(decimal crossed, decimal discount)
    {
        if (crossed <= 0 || discount <= 0) return null;
        var percent = (int)Math.Round(discount / crossed * 100m, MidpointRounding.AwayFromZero);
        return percent is >= 1 and <= 100 ? percent : null;
    }

    /// <summary>Скидка кассира в рублях: процент от суммы, до копейки. Процент вне 0–100 обрезается.</summary>
    public static decimal CashierDiscount(decimal subtotal, int percent)
    {
        if (subtotal <= 0 || percent <= 0) return 0m;
        return Math.Round(subtotal * Math.Min(percent, 100) / 100m, 2, MidpointRounding.AwayFromZero);
    }
}
