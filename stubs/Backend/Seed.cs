// Stand-in for the cashier backend: the shape of seed.json, the data it starts from.
using System.Text.Json;
using System.Text.Json.Serialization;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Stubs.Backend;

/// <summary>
/// What the stand-in starts from. Most parts are the program's own DTOs, so the file reads as the
/// answers would: the menu as <see cref="MenuResponseDto"/>, the device config as
/// <see cref="DeviceConfigDto"/>, and so on.
/// </summary>
public sealed record Seed
{
    [JsonPropertyName("establishment")]      public EstablishmentSeed Establishment { get; init; } = new();
    [JsonPropertyName("pairing_codes")]      public List<string> PairingCodes { get; init; } = new();
    [JsonPropertyName("tables")]             public List<CreateTableRequestDto> Tables { get; init; } = new();
    [JsonPropertyName("menu")]               public MenuResponseDto Menu { get; init; } = new();
    [JsonPropertyName("payment_settings")]   public PaymentSettingsResponseDto PaymentSettings { get; init; } = new();
    [JsonPropertyName("device_config")]      public DeviceConfigDto DeviceConfig { get; init; } = new();
    [JsonPropertyName("menu_board")]         public MenuBoardDto MenuBoard { get; init; } = new();
    [JsonPropertyName("suppliers")]          public List<SupplierSeed> Suppliers { get; init; } = new();
    [JsonPropertyName("stock_items")]        public List<StockItemDto> StockItems { get; init; } = new();
    [JsonPropertyName("expense_categories")] public List<ExpenseCategoryDto> ExpenseCategories { get; init; } = new();

    /// <summary>The establishment, and the biggest discount a cashier may give in a shift.</summary>
    public sealed record EstablishmentSeed
    {
        [JsonPropertyName("id")]                   public string Id { get; init; } = "est-1";
        [JsonPropertyName("name")]                 public string Name { get; init; } = string.Empty;
        [JsonPropertyName("max_discount_percent")] public int MaxDiscountPercent { get; init; }
    }

    /// <summary>A supplier of the supplier store: its card, tags and catalog.</summary>
    public sealed record SupplierSeed
    {
        [JsonPropertyName("profile")]    public StoreSupplierProfileDto Profile { get; init; } = new();
        [JsonPropertyName("tags")]       public List<string> Tags { get; init; } = new();
        [JsonPropertyName("categories")] public List<StoreSupplierDetailDto.CatalogCategory> Categories { get; init; } = new();
    }

    public static Seed Load(string path, JsonSerializerOptions options)
        => JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), options)
           ?? throw new InvalidDataException("пустой файл данных: " + path);
}
