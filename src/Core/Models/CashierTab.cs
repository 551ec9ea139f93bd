/*
 * Names the cashier's bottom-panel tabs and maps each to its Russian title and theme icon key. In
 * both switches any value other than the first four falls to the settings entry.
 */
namespace EldeVex.Core.Models;

/// <summary>Вкладки нижней панели кассы, в порядке показа.</summary>
public enum CashierTab
{
    Hall,
    Orders,
    Shift,
    Supplies,
    /// <summary>
    /// Settings has no arm of its own in Title or IconKey; it is reached only through the discard
    /// case.
    /// </summary>
    Settings,
}

public static class CashierTabExtensions
{
    public static string Title(this CashierTab tab) => tab switch
    {
        CashierTab.Hall => "Зал",
        CashierTab.Orders => "Заказы",
        CashierTab.Shift => "Смена",
        CashierTab.Supplies => "Закуп",
        _ => "Настройки",
    };

    /// <summary>Ключ иконки темы (<c>Icon…</c>), как у <see cref="TableZoneExtensions.IconKey"/>.</summary>
    public static string IconKey(this CashierTab tab) => tab switch
    {
        CashierTab.Hall => "IconZoneHall",
        CashierTab.Orders => "IconTabOrders",
        CashierTab.Shift => "IconCash",
        CashierTab.Supplies => "IconClipboard",
        _ => "IconSliders",
    };
}
