/*
 * Converts stock items and supply records into ready-made display values. StockOption pairs an
 * item with a title made from its name plus its pack caption or unit. SupplyRowViewModel builds
 * its text fields once, in its constructor, from a SupplyDto. The payment flags are worked out
 * from the parsed Source each time they are read.
 */
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Features.Supplies;

public sealed class StockOption
{
    public StockOption(StockItemDto item, string title)
    {
        Item = item;
        Title = title;
    }

    public StockItemDto Item { get; }

    public string Title { get; }

    public static StockOption ForItem(StockItemDto item)
    {
        var pack = item.Pack;

        // When Pack is null, the title uses the item's unit instead of the pack caption.
        return new StockOption(
            item,
            pack is null ? $"{item.Name} · {item.Unit}" : $"{item.Name} · {pack.Caption}");
    }
}

public sealed class SupplyRowViewModel
{
    public SupplyRowViewModel(SupplyDto supply)
    {
        Supply = supply;
        // Source is assigned before BuildSubtitle runs, because that call takes it as an argument.
        Source = SupplyPaymentSources.Parse(supply.PaymentSource);
        SupplierTitle = Titles.Supplier(supply.SupplierName);
        TotalFormatted = Money.RubFromKopecks(supply.TotalCost);
        Subtitle = BuildSubtitle(supply, Source);
        // A null, empty or whitespace-only comment becomes null, so HasComment is false. Any other
        // comment is trimmed.
        Comment = string.IsNullOrWhiteSpace(supply.Comment) ? null : supply.Comment.Trim();
    }

    public SupplyDto Supply { get; }

    public string Id => Supply.Id;

    public SupplyPaymentSource Source { get; }

    public string SupplierTitle { get; }

    public string TotalFormatted { get; }

    public string Subtitle { get; }

    /// <summary>
    /// None gives null, which makes HasPayment false.
    /// </summary>
    public string? PaymentTitle => Source switch
    {
        SupplyPaymentSource.None => null,
        _ => SupplyPaymentSources.ShortTitle(Source)
    };

    public bool HasPayment => PaymentTitle is not null;

    public bool IsPaymentFromKassa => SupplyPaymentSources.NeedsOpenShift(Source);

    public bool IsPaymentExternal => Source == SupplyPaymentSource.External;

    public string? Comment { get; }

    public bool HasComment => Comment is not null;

    private static string BuildSubtitle(SupplyDto supply, SupplyPaymentSource source)
    {
        var n = supply.ItemsCount;
        // Plural.Pick chooses one of three word forms according to the count n.
        var positions = Plural.Pick(n, "позиция", "позиции", "позиций");
        return $"{n} {positions} · {RuFormat.DateTime(supply.CreatedAt)}";
    }
}

internal static class Titles
{
    /// <summary>
    /// A null or blank name gives a fixed placeholder title. Any other name is trimmed.
    /// </summary>
    public static string Supplier(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "Без поставщика" : name.Trim();
}
