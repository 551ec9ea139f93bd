/*
 * Holds the point's menu and the lookups built from it: it is seeded from the local cache, then
 * replaced from the server. EnsureLoadedAsync starts at most one load at a time under the lock and
 * stops once a refresh has succeeded. RefreshAsync and CreateSectionAsync both go through Replace,
 * which applies the menu, writes it to the cache and raises Changed. Apply compares section titles
 * by Id with the previous menu to raise SectionsRenamed.
 */
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;

namespace EldeVex.Core.Services;

/// <summary>
/// Меню точки: категории, блюда, разделы (для кухонных принтеров) и фискальные коды блюд.
/// До первого ответа сервера и без связи — из кэша «menu».
/// </summary>
public sealed class MenuCatalogStore
{
    private const string CacheKey = "menu";
    private readonly MenuApi _api;
    private readonly LocalCache _cache;
    private readonly Connectivity _net;
    private readonly Lock _gate = new();
    private Task? _loading;
    private bool _fresh;
    private MenuResponseDto _menu = new();
    private Dictionary<string, Dish> _dishes = new(StringComparer.Ordinal);

    public MenuCatalogStore(MenuApi api, LocalCache cache, Connectivity net)
    {
        _api = api;
        _cache = cache;
        _net = net;
        // The cached menu goes through Apply only, so Changed is not raised and the cache is not
        // rewritten; _fresh stays false, so the first EnsureLoadedAsync still asks the server.
        if (cache.Read<CacheFile>(CacheKey)?.Menu is { } menu) Apply(menu);
    }

    public IReadOnlyList<Category> Categories { get; private set; } = [];

    /// <summary>Блюда в порядке меню.</summary>
    public IReadOnlyList<Dish> Dishes { get; private set; } = [];

    public IReadOnlyDictionary<string, DishFiscalCodes> FiscalByDish { get; private set; }
        = new Dictionary<string, DishFiscalCodes>();

    /// <summary>Разделы меню, как их ведёт сервер.</summary>
    public IReadOnlyList<MenuSectionDto> SectionDirectory => _menu.Sections;

    /// <summary>Все имена разделов: из справочника и из блюд, без повторов, по алфавиту.</summary>
    public IReadOnlyList<string> SectionNames { get; private set; } = [];

    /// <summary>Меню поменялось.</summary>
    public event EventHandler? Changed;

    /// <summary>Разделы переименованы на сервере: старое имя → новое.</summary>
    public event EventHandler<IReadOnlyDictionary<string, string>>? SectionsRenamed;

    public Dish? DishById(string id) => _dishes.GetValueOrDefault(id);

    /// <summary>Загружает меню с сервера один раз за сессию; повторные вызовы ждут ту же загрузку.</summary>
    public Task EnsureLoadedAsync()
    {
        lock (_gate)
        {
            if (_fresh) return Task.CompletedTask;
            // Concurrent callers share the task in _loading; if the refresh was offline or failed,
            // _fresh is still false and the next call starts a new load.
            return _loading ??= LoadOnceAsync();
        }
    }

    /// <summary>Перечитывает меню; без связи или при ошибке остаётся прежнее.</summary>
    public async Task RefreshAsync()
    {
        if (!_net.IsOnlineNow) return;
        try
        {
            Replace(await _api.MenuAsync());
            // This is set only after Replace succeeds, so offline or failed reads leave loading to
            // be retried.
            _fresh = true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("menu", "меню не прочитано: " + ex.Message);
        }
    }

    /// <summary>Новый раздел меню на сервере.</summary>
    public async Task<MenuSectionDto> CreateSectionAsync(string title)
    {
        var section = await _api.CreateSectionAsync(title);
        // The created section is appended to a copy of the current menu, so the cache and
        // SectionNames include it without reading the server again.
        Replace(_menu with { Sections = [.. _menu.Sections, section] });
        return section;
    }

    /// <summary>Новое меню: в память, в кэш и подписчикам.</summary>
    private void Replace(MenuResponseDto menu)
    {
        Apply(menu);
        _cache.Write(CacheKey, new CacheFile { Menu = menu });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadOnceAsync()
    {
        try { await RefreshAsync(); }
        finally
        {
            // This is cleared in finally so a finished load never leaves a task that later callers
            // would await.
            lock (_gate) _loading = null;
        }
    }

    private void Apply(MenuResponseDto menu)
    {
        // Sections found in both menus by Id, with non-empty and differing titles, become old→new
        // pairs; grouping by the old title keeps the first new title. Example: Id 5, titled "Bar"
        // before and "Drinks" now, yields {"Bar": "Drinks"}.
        var renames = menu.Sections
            .Join(_menu.Sections, s => s.Id, s => s.Id, (now, before) => (Before: before.Title, Now: now.Title))
            .Where(p => p.Before.Length > 0 && p.Now.Length > 0 && !string.Equals(p.Before, p.Now, StringComparison.Ordinal))
            .GroupBy(p => p.Before, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Now, StringComparer.Ordinal);

        _menu = menu;
        Categories = menu.Categories.Select(c => new Category(c.Id, c.Name, c.DiscountPercent, c.SortOrder)).ToList();
        // For duplicate dish Ids, only the first occurrence is kept, both for lookup and for the
        // Dishes list.
        _dishes = menu.Dishes
            .GroupBy(d => d.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => ToDish(g.First()), StringComparer.Ordinal);
        Dishes = _dishes.Values.ToList();
        // Only dishes with a VAT code or a commodity code get an entry, so a missing key means the
        // dish has no fiscal codes.
        FiscalByDish = menu.Dishes
            .Where(d => d.VatCode is not null || d.Commodity is not null)
            .GroupBy(d => d.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new DishFiscalCodes(g.First().VatCode, g.First().Commodity), StringComparer.Ordinal);
        // Example: a section "Bar" plus dishes in " bar " and "" give the single name "Bar".
        // Trimming, dropping empty names and a case-insensitive Distinct keep the first spelling.
        SectionNames = menu.Sections.Select(s => s.Title)
            .Concat(menu.Dishes.Select(d => d.SectionName ?? string.Empty))
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // This is raised after all state has been replaced, so handlers see the new menu.
        if (renames.Count > 0) SectionsRenamed?.Invoke(this, renames);
    }

    private static Dish ToDish(MenuResponseDto.MenuDish d) => new(
        d.Id, d.CategoryId, d.Name, d.Price, d.Description ?? string.Empty, d.Weight ?? string.Empty,
        d.SectionName ?? string.Empty, d.Modifiers.Select(m => new Modifier(m.Id, m.Name, m.Price)).ToList(),
        d.BasePrice);

    /// <summary>Меню в кэше.</summary>
    public sealed class CacheFile
    {
        public MenuResponseDto? Menu { get; init; }
    }
}
