using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Services;

namespace EldeVex.Features.Settings;

/// <summary>
/// Управление гостевым меню на ТВ: публичная ссылка с QR-кодом, выбор категорий и сохранение.
/// Чтение доступно каждому, а настройка - только владельцу (<c>settings.edit</c>):
/// исполнителю показывается ссылка без кнопок записи. QR-код рисуется локально.
/// </summary>
public sealed partial class MenuBoardSettingsViewModel : ObservableObject
{
    private const string EditPermission = "settings.edit";
    private const string OwnerOnlyMessage = "Настраивать меню на ТВ может только владелец";

    private readonly DeviceConfigStore _deviceConfig;
    private readonly MenuCatalogStore _catalog;
    private readonly MenuBoardApi? _api;

    /// <summary>Последнее применённое значение (из bootstrap или из успешного PUT): отсюда считается грязнение и сюда откатывается.</summary>
    private MenuBoardDto? _applied;
    private string? _qrUrl;
    private bool _loading;
    private int _feedbackToken;

    public MenuBoardSettingsViewModel(DeviceConfigStore deviceConfig, MenuCatalogStore catalog, MenuBoardApi? api = null)
    {
        _deviceConfig = deviceConfig;
        _catalog = catalog;
        _api = api;
        Load(deviceConfig.MenuBoard);
        UpdateCanEdit();
    }

    /// <summary>Запись в буфер обмена; подставляется представлением.</summary>
    public Func<string, Task<bool>>? CopyText { get; set; }

    /// <summary>Открытие ссылки в браузере по умолчанию; подставляется представлением, иначе - оболочка ОС.</summary>
    public Func<string, Task<bool>>? OpenUrl { get; set; }

    /// <summary>Опубликована ли точка: есть ли вообще ссылка на меню.</summary>
    public bool HasUrl => !string.IsNullOrWhiteSpace(Url);

    public bool HasQr => QrImage is not null;
    public bool HasFeedback => Feedback is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUrl))]
    private string? _url;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQr))]
    private Bitmap? _qrImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFeedback))]
    private string? _feedback;

    [RelayCommand]
    private async Task CopyUrlAsync()
    {
        var url = Url;
        if (string.IsNullOrEmpty(url)) return;
        var ok = CopyText is not null && await CopyText(url);
        // Not awaited, so the async command finishes at once instead of staying busy for the
        // feedback lifetime.
        _ = FlashFeedbackAsync(ok ? "Ссылка скопирована" : "Не удалось скопировать");
    }

    [RelayCommand]
    private async Task OpenUrlAsync()
    {
        var url = Url;
        if (string.IsNullOrEmpty(url)) return;
        var ok = OpenUrl is not null && await OpenUrl(url);
        // The shell fallback also runs when the view delegate exists but reports failure.
        if (!ok) ok = OpenWithShell(url);
        if (!ok) _ = FlashFeedbackAsync("Не удалось открыть браузер");
    }

    /// <summary>Править может только владелец, и только при доступном API.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReadOnly))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _canEdit;

    [ObservableProperty] private bool _enabled;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertCommand))]
    private bool _isDirty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertCommand))]
    private bool _isSaving;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>Исполнитель только читает: настройка на ТВ - действие владельца.</summary>
    public bool IsReadOnly => !CanEdit;

    /// <summary>Чипы категорий из каталога в порядке сортировки; выбранность отдельным HashSet.</summary>
    public ObservableCollection<MenuBoardCategoryViewModel> Categories { get; } = new();

    /// <summary>
    /// Ordinal comparer: category ids match case-sensitively.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private bool _showPhotos = true;
    [ObservableProperty] private bool _showPrices = true;

    /// <summary>
    /// Период попеременного показа, секунд. double под Slider, наружу уходит
    /// целое в пределах 5-300 с.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RotateSecText))]
    private double _rotateSec = 15;

    public double MinRotateSec => 5;
    public double MaxRotateSec => 300;

    /// <summary>Подпись рядом со слайдером; суффикс единиц показываем только здесь.</summary>
    public string RotateSecText => $"{RotateSecValue} с";

    /// <summary>
    /// Math.Round defaults to banker's rounding, so 12.5 gives 12 and 13.5 gives 14. The clamp
    /// keeps the result in 5-300.
    /// </summary>
    private int RotateSecValue => System.Math.Clamp((int)System.Math.Round(RotateSec), 5, 300);

    public bool HasCategories => Categories.Count > 0;

    /// <summary>Пустой выбор = все категории; так и пишем человеку.</summary>
    public string CategoriesSummary
    {
        get
        {
            // Counts chips, not _selected, so ids absent from the catalog are not shown in the
            // total.
            var count = Categories.Count(category => category.IsSelected);
            return count == 0 ? "Все категории" : $"Выбрано {count} из {Categories.Count}";
        }
    }

    public bool HasCategorySelection => Categories.Any(category => category.IsSelected);

    public bool HasError => Error is not null;

    [RelayCommand]
    private void ToggleCategory(MenuBoardCategoryViewModel category)
    {
        // Guards the command when it is invoked while read-only.
        if (!CanEdit) return;
        category.IsSelected = !category.IsSelected;
        if (category.IsSelected) _selected.Add(category.Id);
        else _selected.Remove(category.Id);
        NotifyCategoriesChanged();
        Touch();
    }

    [RelayCommand]
    private void ClearCategories()
    {
        if (!CanEdit) return;
        _selected.Clear();
        foreach (var category in Categories) category.IsSelected = false;
        NotifyCategoriesChanged();
        Touch();
    }

    private bool CanSave => CanEdit && IsDirty && !IsSaving && _api is not null;

    private bool CanRevert => IsDirty && !IsSaving;

    /// <summary>
    /// Сохраняет черновик на сервере. Ответ сервера становится новой точкой отсчёта
    /// и настройкой устройства, так что повторное открытие вкладки его не откатит.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        IsSaving = true;
        Error = null;
        try
        {
            var saved = await _api!.SaveAsync(new UpdateMenuBoardRequestDto
            {
                Enabled = Enabled,
                Title = Title.Trim(),
                ShowPhotos = ShowPhotos,
                ShowPrices = ShowPrices,
                RotateSec = RotateSecValue,
                CategoryIds = OrderedSelection(),
            });
            Load(saved);
            _deviceConfig.MenuBoard = saved;
            _ = FlashFeedbackAsync("Сохранено");
        }
        catch (Exception ex)
        {
            // The draft stays dirty, so the owner can retry or revert.
            Error = ex is ApiException { Status: 403 } ? OwnerOnlyMessage : ex.Message;
            AppLog.Warn("menuboard", "меню на ТВ не сохранено: " + ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRevert))]
    private void Revert()
    {
        // Reloads the last applied baseline. A null baseline restores the defaults.
        Load(_applied);
        Error = null;
    }

    /// <summary>Вкладка открыта: следить за настройкой, правами и категориями, читать актуальные значения.</summary>
    public void Activate()
    {
        // Unsubscribing first keeps repeated Activate calls from attaching the handlers twice.
        _deviceConfig.PropertyChanged -= OnDeviceConfigChanged;
        _deviceConfig.PropertyChanged += OnDeviceConfigChanged;
        _catalog.Changed -= OnCatalogChanged;
        _catalog.Changed += OnCatalogChanged;
        UpdateCanEdit();
        // Несохранённый черновик НЕ перетирается обновлением настройки (перекрёстная запись).
        if (!IsDirty) Load(_deviceConfig.MenuBoard);
        else SyncCategories();
        // Not awaited. When loading finishes, the Changed event rebuilds the chips through
        // OnCatalogChanged.
        _ = _catalog.EnsureLoadedAsync();
    }

    /// <summary>Вкладка закрыта: черновик остаётся в памяти, фоновая перезаливка не нужна.</summary>
    public void Deactivate()
    {
        _deviceConfig.PropertyChanged -= OnDeviceConfigChanged;
        _catalog.Changed -= OnCatalogChanged;
    }

    private void Load(MenuBoardDto? dto)
    {
        // Suppresses Touch so that assigning values from the DTO is not counted as a user edit.
        _loading = true;
        try
        {
            _applied = dto;
            var url = dto?.Url;
            // An empty URL is normalised to null so that HasUrl and UpdateQr agree.
            Url = string.IsNullOrEmpty(url) ? null : url;
            UpdateQr(Url);
            Enabled = dto?.Enabled ?? false;
            Title = dto?.Title ?? string.Empty;
            ShowPhotos = dto?.ShowPhotos ?? true;
            ShowPrices = dto?.ShowPrices ?? true;
            // An applied value outside 5-300 is shown clamped. ComputeDirty clamps the applied
            // value the same way, so the clamp alone does not mark a change.
            RotateSec = System.Math.Clamp(dto?.RotateSec ?? 15, 5, 300);
            _selected.Clear();
            foreach (var id in dto?.CategoryIds ?? []) _selected.Add(id);
            SyncCategories();
        }
        finally
        {
            _loading = false;
        }
        // Set after the finally so a load always ends clean. While _loading is true, Touch ignores
        // the property-change callbacks that Load itself fires.
        IsDirty = false;
    }

    /// <summary>
    /// Чипы приводятся к составу каталога: добавились/убрались/переименовались категории,
    /// и выбор, указывавший на удалённые, отбрасывается - он не должен всплыть в PUT.
    /// </summary>
    private void SyncCategories()
    {
        Categories.Clear();
        foreach (var category in _catalog.Categories.OrderBy(category => category.SortOrder))
            Categories.Add(new MenuBoardCategoryViewModel(category.Id, category.Name)
            {
                IsSelected = _selected.Contains(category.Id),
            });
        // Only prune when the catalog has chips. Before the catalog loads, Categories is empty,
        // and intersecting would wipe every saved selection.
        if (Categories.Count > 0) _selected.IntersectWith(Categories.Select(category => category.Id));
        NotifyCategoriesChanged();
        OnPropertyChanged(nameof(HasCategories));
    }

    private void NotifyCategoriesChanged()
    {
        OnPropertyChanged(nameof(CategoriesSummary));
        OnPropertyChanged(nameof(HasCategorySelection));
    }

    partial void OnEnabledChanged(bool value) => Touch();

    partial void OnTitleChanged(string value) => Touch();

    partial void OnShowPhotosChanged(bool value) => Touch();

    partial void OnShowPricesChanged(bool value) => Touch();

    partial void OnRotateSecChanged(double value) => Touch();

    /// <summary>Любое пользовательское изменение пересчитывает грязнение (загрузка из настроек - не правка).</summary>
    private void Touch()
    {
        if (_loading) return;
        IsDirty = ComputeDirty();
    }

    private bool ComputeDirty()
    {
        var applied = _applied;
        if (Enabled != (applied?.Enabled ?? false)) return true;
        // Trimmed on both sides, so adding or removing surrounding whitespace is not a change.
        if (!string.Equals(Title.Trim(), (applied?.Title ?? string.Empty).Trim(), StringComparison.Ordinal)) return true;
        if (ShowPhotos != (applied?.ShowPhotos ?? true)) return true;
        if (ShowPrices != (applied?.ShowPrices ?? true)) return true;
        // Compares the rounded, clamped integer, so slider jitter does not dirty the draft. For
        // example, 14.6 becomes 15, which equals an applied 15.
        if (RotateSecValue != System.Math.Clamp(applied?.RotateSec ?? 15, 5, 300))
            return true;
        // Сравниваем выбор с тем, что скрыто за чипами: id вне текущего каталога не считаются.
        return !_selected.SetEquals(AppliedCategoryIds());
    }

    private IEnumerable<string> AppliedCategoryIds()
    {
        IEnumerable<string> paired = _applied?.CategoryIds ?? [];
        // With no chips yet, compare against all applied ids. Filtering by an empty known set
        // would drop them and falsely mark the draft dirty.
        if (Categories.Count == 0) return paired;
        var known = new HashSet<string>(Categories.Select(category => category.Id), StringComparer.Ordinal);
        return paired.Where(known.Contains);
    }

    /// <summary>Выбранное в порядке чипов; id вне каталога доклеиваются как есть, чтобы PUT не выбрасывал их молча.</summary>
    private List<string> OrderedSelection()
    {
        // Chip order first; ids not in the catalog are appended afterwards in set enumeration
        // order.
        var ordered = Categories.Where(category => category.IsSelected).Select(category => category.Id).ToList();
        foreach (var id in _selected)
            if (!ordered.Contains(id, StringComparer.Ordinal)) ordered.Add(id);
        return ordered;
    }

    /// <summary>
    /// Without an API even the owner is read-only, because there is nowhere to save.
    /// </summary>
    private void UpdateCanEdit() => CanEdit = _api is not null && _deviceConfig.Can(EditPermission);

    private void UpdateQr(string? url)
    {
        // Skips re-rendering when the URL is unchanged. Both start as null, so a missing link does
        // no work.
        if (string.Equals(url, _qrUrl, StringComparison.Ordinal)) return;
        _qrUrl = url;
        QrImage = url is null ? null : RenderQr(url);
    }

    /// <summary>QR ссылки: 8 пикселей на модуль, с тихой зоной.</summary>
    private static Bitmap? RenderQr(string url)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            using var code = new PngByteQRCode(data);
            // 8 pixels per module; true draws the quiet zone around the code.
            var png = code.GetGraphic(8, true);
            using var stream = new MemoryStream(png);
            return new Bitmap(stream);
        }
        catch (Exception e)
        {
            // On failure the QR stays null, so HasQr is false while the link itself remains
            // usable.
            AppLog.Warn("menuboard", $"QR ссылки не построился: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Запасной путь открыть ссылку: оболочка ОС сама находит http-обработчик.
    /// Открываются только http/https-адреса.
    /// </summary>
    private static bool OpenWithShell(string url)
    {
        // Only absolute http/https URLs are handed to shell execution. Anything else returns false
        // without starting a process.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return false;
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
            // using disposes the Process handle; a null result from Start is also tolerated and
            // still counts as success.
            using var process = System.Diagnostics.Process.Start(info);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void OnDeviceConfigChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DeviceConfigStore.MenuBoard):
                // Несохранённый черновик не перетирается (перекрёстная запись): меняем только ссылку с QR.
                if (IsDirty)
                {
                    // A dirty draft keeps its fields and _applied baseline. Only the published
                    // link and its QR are refreshed.
                    var published = _deviceConfig.MenuBoard?.Url;
                    Url = string.IsNullOrEmpty(published) ? null : published;
                    UpdateQr(Url);
                }
                else Load(_deviceConfig.MenuBoard);
                break;
            case nameof(DeviceConfigStore.Permissions):
                UpdateCanEdit();
                break;
        }
    }

    /// <summary>
    /// The handler rebuilds a bound collection, so the work is posted through UiThread.
    /// </summary>
    private void OnCatalogChanged(object? sender, EventArgs e) => UiThread.Post(SyncCategories);

    /// <summary>Временное подтверждение действия под ссылкой; через пару секунд обнуляется.</summary>
    private async Task FlashFeedbackAsync(string text)
    {
        // Each flash takes a new token. An older delay that finishes later will not clear a newer
        // message.
        var token = ++_feedbackToken;
        Feedback = text;
        await Task.Delay(FeedbackLifetime);
        if (token == _feedbackToken) Feedback = null;
    }

    private static readonly TimeSpan FeedbackLifetime = TimeSpan.FromSeconds(3);
}
