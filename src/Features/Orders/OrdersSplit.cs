using Avalonia.Controls;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Features.Orders;

/// <summary>
/// Точка перелома лейаута экрана заказов: лента заказов и панель деталей живут
/// рядом ТОЛЬКО на широком окне. Меньше порога — лента на весь экран.
/// </summary>
public static class OrdersSplit
{
    public const double Threshold = 1_000.0;
    public const double PageMargin = 20.0;

    /// <summary>
    /// FeedPaneWidth 652 equals FeedWidth 600 + Gap 32 + PageMargin 20. It is not derived from
    /// them, so change all of these together.
    /// </summary>
    public const double FeedWidth = 600.0;
    public const double Gap = 32.0;

    /// <summary>Ширина колонки ленты.</summary>
    public const double FeedPaneWidth = 652.0;

    /// <summary>
    /// Margins on both sides come off first: a page of 1040 leaves 1000 and splits, while 1039 does
    /// not.
    /// </summary>
    public static bool Splits(double pageWidth) => pageWidth - (2 * PageMargin) >= Threshold;

    /// <summary>
    /// Какой заказ показывать в панели деталей: тот, что выбран, если он ещё в ленте;
    /// иначе — верхний.
    /// </summary>
    public static OrderDto? ShownOrder(System.Collections.Generic.IReadOnlyList<OrderDto> feed,
        string? pickedId)
    {
        if (pickedId != null)
        {
            // Scans in feed order. If ids repeat, the first match wins.
            for (var i = 0; i < feed.Count; i++)
            {
                if (feed[i].Id == pickedId)
                {
                    return feed[i];
                }
            }
        }

        // A picked order that has left the feed falls back to the top one. An empty feed gives
        // null.
        return feed.Count > 0 ? feed[0] : null;
    }

    /// <summary>
    /// Брать ли версию заказа из ленты вместо показанной: да, если она не старше.
    /// </summary>
    public static bool TakesFeedVersion(OrderDto shown, OrderDto fromFeed) =>
        fromFeed.UpdatedAt >= shown.UpdatedAt;

    public static GridLength FeedPaneColumn { get; } = new(FeedPaneWidth, GridUnitType.Pixel);
}
