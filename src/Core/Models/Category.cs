namespace EldeVex.Core.Models;

/// <summary>Категория меню: скидка категории в процентах и место в списке.</summary>
public sealed record Category(string Id, string Name, int DiscountPercent, int SortOrder);
