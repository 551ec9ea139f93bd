using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Models;
using EldeVex.Core.Services;
using EldeVex.Features.Shell;
using EldeVex.Services;

namespace EldeVex.Features.Hall;

/// <summary>
/// Зал: столы выбранной зоны на схеме, их состояние, правка расстановки. Столы берутся из
/// <see cref="ITableService"/>; без связи — последний загруженный зал из кэша.
/// </summary>
public sealed partial class HallViewModel : ObservableObject
{
    private const string OfflineNotice = "Нет связи с сервером — зал показан по последней загрузке.";

    private readonly ITableService _service;
    private List<TableViewModel> _all = new();

    public HallViewModel(ITableService service, AppSettings settings)
    {
        _service = service;
    }

    /// <summary>Отправка накопленного без связи; оболочка передаёт свою.</summary>
    public SyncStatusViewModel? Sync { get; init; }

    /// <summary>Столы, открытые со схемы зала.</summary>
    public event EventHandler<TableViewModel>? TableOpened;

    /// <summary>Долгое нажатие на стол с заказом — сразу к оплате.</summary>
    public event EventHandler<TableViewModel>? TablePaymentRequested;

    /// <summary>Загружен список столов; второй аргумент — список отдал сервер, а не кэш.</summary>
    public event Action<IReadOnlyList<TableViewModel>, bool>? TablesLoaded;

    /// <summary>Все столы всех зон.</summary>
    public IReadOnlyList<TableViewModel> AllTables => _all;

    /// <summary>Столы выбранной зоны — то, что на схеме.</summary>
    public ObservableCollection<TableViewModel> Tables { get; } = new();

    [ObservableProperty]
    private TableZone _selectedZone;

    /// <summary>Занятые столы зала и заказы навынос — счётчики на переключателе зон.</summary>
    [ObservableProperty]
    private int _hallCount;

    [ObservableProperty]
    private int _takeawayCount;

    /// <summary>Идёт загрузка или правка: живое обновление зала откладывается.</summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditTitle))]
    [NotifyCanExecuteChangedFor(nameof(RemoveTableCommand))]
    private bool _isEditing;

    /// <summary>Стол, выбранный касанием в режиме правки, — его можно убрать.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemoveTitle))]
    [NotifyCanExecuteChangedFor(nameof(RemoveTableCommand))]
    private TableViewModel? _selectedTable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    public string EditTitle => IsEditing ? "Готово" : "Расстановка";

    public string RemoveTitle => SelectedTable is { } table ? $"Убрать стол {table.NumberLabel}" : "Убрать стол";

    public void ShowNotice(string message) => Notice = message;

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    [RelayCommand]
    private Task LoadAsync() => RefreshFromServerAsync();

    /// <summary>
    /// Перечитывает столы. False — сервер не ответил: зал остался прежним или взят из кэша.
    /// </summary>
    public async Task<bool> RefreshFromServerAsync()
    {
        // Пока ничего не показано, сразу рисуем сохранённый зал, а сервер отвечает следом.
        if (_all.Count == 0 && _service.LoadCached() is { } cached) Apply(cached, serverAuthoritative: false);
        var fromServer = false;
        await Run(async () =>
        {
            var tables = await _service.LoadAllAsync();
            fromServer = !_service.LastLoadFromCache;
            Apply(tables, fromServer);
            if (!fromServer) Notice = OfflineNotice;
            else if (Notice == OfflineNotice) Notice = null;
        });
        return fromServer;
    }

    private void Apply(IReadOnlyList<TableViewModel> tables, bool serverAuthoritative)
    {
        _all = tables.ToList();
        // Выбранный стол из прежнего списка больше не на схеме.
        SelectedTable = null;
        Show();
        TablesLoaded?.Invoke(_all, serverAuthoritative);
    }

    private void Show()
    {
        OnPropertyChanged(nameof(AllTables));
        Tables.Clear();
        foreach (var table in _all.Where(t => t.Zone == SelectedZone)) Tables.Add(table);
        HallCount = _all.Count(t => t.Zone == TableZone.Hall && t.IsFilled);
        TakeawayCount = _all.Count(t => t.Zone == TableZone.Takeaway && t.IsFilled);
    }

    partial void OnSelectedZoneChanged(TableZone value)
    {
        SelectedTable = null;
        Show();
    }

    partial void OnIsEditingChanged(bool value) => SelectedTable = null;

    /// <summary>Касание стола: в правке — выбор, иначе — открыть заказ стола.</summary>
    public void TapTable(TableViewModel table)
    {
        if (IsEditing) SelectedTable = table;
        else TableOpened?.Invoke(this, table);
    }

    /// <summary>Долгое нажатие: стол с заказом — к оплате.</summary>
    public void HoldTable(TableViewModel table)
    {
        if (!IsEditing && table.IsFilled) TablePaymentRequested?.Invoke(this, table);
    }

    /// <summary>Стол перетащен: карточка уже записала новое место, его сохраняет сервис.</summary>
    public Task MoveTableAsync(TableViewModel table)
        => Run(() => _service.CommitMoveAsync(table, table.NormalizedX, table.NormalizedY));

    [RelayCommand]
    private void EditLayout() => IsEditing = !IsEditing;

    [RelayCommand]
    private Task AddTableAsync() => Run(async () =>
    {
        var table = await _service.AddTableAsync(SelectedZone);
        _all.Add(table);
        Show();
    });

    private bool CanRemoveTable() => IsEditing && SelectedTable is not null;

    [RelayCommand(CanExecute = nameof(CanRemoveTable))]
    private Task RemoveTableAsync() => SelectedTable is not { } table ? Task.CompletedTask : Run(async () =>
    {
        await _service.DeleteTableAsync(table);
        _all.Remove(table);
        SelectedTable = null;
        Show();
    });

    /// <summary>Загрузка или правка зала; отказ сервера или сети показывается заметкой над залом.</summary>
    private async Task Run(Func<Task> work)
    {
        IsBusy = true;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
