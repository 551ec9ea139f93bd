namespace EldeVex.Features.Store;

/// <summary>Страница магазина; Suppliers — первая (значение по умолчанию).</summary>
public enum StorePage
{
    Suppliers,
    Catalog,
    Cart,
    Orders,
}
