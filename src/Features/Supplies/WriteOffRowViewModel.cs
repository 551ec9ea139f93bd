/*
 * Builds one display row for a stock write-off. The subtitle joins the quantity with its unit, the
 * reason, the local time and the actor with " · ". The cost is shown with a leading minus, and
 * Kopecks keeps the raw amount.
 */
using System;
using System.Globalization;
using System.Linq;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Utilities;

namespace EldeVex.Features.Supplies;

public sealed class WriteOffRowViewModel
{
    public WriteOffRowViewModel(WriteOffItemDto item)
    {
        Title = item.StockItem.Name;
        // Null or blank parts are filtered out before joining, so a missing reason or actor leaves
        // no doubled separator.
        Subtitle = string.Join(
            " · ",
            new[]
            {
                $"{Qty(item.Quantity)} {item.StockItem.Unit}",
                item.ReasonLabel,
                item.CreatedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(item.ActorName) ? null : item.ActorName,
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // A blank comment becomes null, so HasComment and Caption only react to real text.
        Comment = string.IsNullOrWhiteSpace(item.Comment) ? null : item.Comment;
        TotalFormatted = "−" + Money.RubFromKopecks(item.TotalCost);
        Kopecks = item.TotalCost;
    }

    public string Title { get; }

    public string Subtitle { get; }

    public string? Comment { get; }

    public bool HasComment => Comment is not null;

    /// <summary>Подпись + необязательный комментарий.</summary>
    public string Caption => Comment is null ? Subtitle : Subtitle + "\n" + Comment;

    public string TotalFormatted { get; }

    public long Kopecks { get; }

    /// <summary>
    /// Rounding to three decimals first hides floating-point noise, e.g. 0.1 + 0.2 =
    /// 0.30000000000000004 becomes 0.3.
    /// </summary>
    private static string Qty(double q) => PackMath.Qty(Math.Round(q, 3));
}
