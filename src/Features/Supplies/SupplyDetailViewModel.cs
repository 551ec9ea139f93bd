/*
 * Turns one supply record into display-ready text for a detail screen. The constructor computes
 * every string once from the DTO and stores it in read-only properties. Amounts arrive in kopecks
 * and are formatted as roubles, and dates are shifted to local time and printed with Russian month
 * names. BuildMeta assembles labelled rows, and Facts is that list without the supplier and date
 * rows, whose values SupplierTitle and DateText carry separately. Each DTO item becomes a
 * SupplyItemRow.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Utilities;

namespace EldeVex.Features.Supplies;

public sealed class SupplyDetailViewModel
{
    private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

    public SupplyDetailViewModel(SupplyDto supply)
    {
        Supply = supply;
        // Source has to be parsed before the BuildMeta call below, which takes it as an argument.
        Source = SupplyPaymentSources.Parse(supply.PaymentSource);
        TotalFormatted = Money.RubFromKopecks(supply.TotalCost);
        // Summary takes its count from ItemsCount, while ItemsTitle and ItemsNote count the Items
        // list itself.
        Summary = $"{supply.ItemsCount} поз. · {supply.CreatedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm", RuCulture)}";
        Items = supply.Items.Select(item => new SupplyItemRow(item)).ToList();
        ItemsTitle = $"Позиции · {supply.Items.Count}";
        Meta = BuildMeta(supply, Source);
        SupplierTitle = Titles.Supplier(supply.SupplierName);
        DateText = RuFormat.DateTimeLong(supply.CreatedAt);
        ItemsNote = $"{supply.Items.Count} {Plural.Pick(supply.Items.Count, "позиция", "позиции", "позиций")}";
        // Matching is by title text, so renaming a label in BuildMeta also needs a change here;
        // this must run after Meta is assigned.
        Facts = Meta.Where(row => row.Title is not ("Поставщик" or "Дата")).ToList();
    }

    public string SupplierTitle { get; }

    public string DateText { get; }

    public string ItemsNote { get; }

    public List<SupplyMetaRow> Facts { get; }

    public SupplyDto Supply { get; }

    public string TotalFormatted { get; }

    public SupplyPaymentSource Source { get; }

    public string Summary { get; }

    public string ItemsTitle { get; }

    public List<SupplyItemRow> Items { get; }

    public List<SupplyMetaRow> Meta { get; }

    private static List<SupplyMetaRow> BuildMeta(SupplyDto supply, SupplyPaymentSource source)
    {
        var rows = new List<SupplyMetaRow>
        {
            new("Поставщик", Titles.Supplier(supply.SupplierName)),
            new("Дата", supply.CreatedAt.ToLocalTime().ToString("d MMMM yyyy 'г.', HH:mm", RuCulture)),
            new("Оплата", SupplyPaymentSources.Title(source)),
        };

        // A zero or negative paid amount adds no row.
        if (supply.PaidAmount > 0)
        {
            rows.Add(new SupplyMetaRow("Оплачено", Money.RubFromKopecks(supply.PaidAmount)));
        }

        // Only comments with visible text get a row, and surrounding whitespace is trimmed.
        if (!string.IsNullOrWhiteSpace(supply.Comment))
        {
            rows.Add(new SupplyMetaRow("Комментарий", supply.Comment.Trim()));
        }

        return rows;
    }
}

public sealed class SupplyItemRow
{
    public SupplyItemRow(SupplyItemDto item)
    {
        Name = item.Name;
        TotalFormatted = Money.RubFromKopecks(item.LineTotal);
        QuantityFormatted = $"{PackMath.Qty(item.Quantity)} {item.Unit} × {Money.RubFromKopecks(item.CostPerUnit)}";
        // With no Pack this stays null, so HasPack is false and Detail falls back to
        // QuantityFormatted alone.
        PackFormatted = item.Pack?.Count(item.Quantity);
    }

    public string Name { get; }

    public string QuantityFormatted { get; }

    public string TotalFormatted { get; }

    public string? PackFormatted { get; }

    public bool HasPack => PackFormatted is not null;

    public string Detail => PackFormatted is null
        ? QuantityFormatted
        : $"{QuantityFormatted} · {PackFormatted}";
}
