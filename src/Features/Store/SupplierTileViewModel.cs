using EldeVex.Core.Formatting;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Features.Store;

/// <summary>Плитка поставщика в каталоге: обёртка над DTO с готовыми строками для отображения
/// и локальным поиском по названию, городу и тегам.</summary>
public sealed class SupplierTileViewModel
{
    public SupplierTileViewModel(StoreSupplierDto supplier, string apiBaseUrl)
    {
        Supplier = supplier;
        // The trimmed name is what Initial and search see.
        Name     = supplier.Name.Trim();
        LogoUrl  = RemoteUrl.Resolve(supplier.LogoUrl, apiBaseUrl);
        // A whitespace-only city becomes null, so it drops out of HasCity, Summary and search.
        City     = string.IsNullOrWhiteSpace(supplier.City) ? null : supplier.City.Trim();

        ProductsText = $"{supplier.ProductsCount} тов.";

        // Сервер не гарантирует положительное значение; нулевой или отрицательный
        // минимум не показывается вовсе.
        MinOrderText = supplier.MinOrderAmount is > 0 ? $"Мин. заказ {Money.RubFromKopecks(supplier.MinOrderAmount.Value)}" : null;

        // Only the first three tags are shown, but search below still covers every tag.
        TagsText = supplier.Tags.Count > 0 ? string.Join(" · ", supplier.Tags.Take(3)) : null;

        // Lowered once with invariant rules. Matches compares ordinally, so queries must be
        // lowered the same way.
        _haystack = string.Join(' ', Name, City ?? string.Empty, string.Join(' ', supplier.Tags)).ToLowerInvariant();
    }

    public StoreSupplierDto Supplier { get; }
    public string Id { get { return Supplier.Id; } }
    public string Name   { get; }
    public Uri? LogoUrl  { get; }
    public string? City  { get; }
    public bool HasCity { get { return City != null; } }
    /// <summary>Всегда число — даже когда у поставщика нет товаров ("0 тов.").</summary>
    public string ProductsText { get; }
    public string? MinOrderText { get; }
    public bool HasMinOrder { get { return MinOrderText != null; } }
    public string? TagsText { get; }
    public bool HasTags { get { return TagsText != null; } }

    /// <summary>Строка под названием в плитке: город, число товаров и минимальный заказ
    /// через точку; пустые части пропускаются.</summary>
    public string Summary => string.Join(" · ",
        new[]
        {
            City,
            $"{Supplier.ProductsCount} {Plural.Pick(Supplier.ProductsCount, "товар", "товара", "товаров")}",
            Supplier.MinOrderAmount is > 0 ? $"мин. заказ {Money.RubFromKopecks(Supplier.MinOrderAmount.Value)}" : null,
        }.Where(static part => !string.IsNullOrWhiteSpace(part)));

    public bool HasLogo { get { return LogoUrl != null; } }
    /// <summary>Начальная буква названия — показывается в затычке логотипа,
    /// когда поставщик ещё ничего не загрузил.</summary>
    public string Initial { get { return StoreInitial.Of(Name); } }

    private readonly string _haystack;

    /// <summary>
    /// An empty query matches every supplier. The caller passes an already lowered query.
    /// </summary>
    public bool Matches(string queryLowered) =>
        queryLowered.Length == 0 || _haystack.Contains(queryLowered, StringComparison.Ordinal);
}
