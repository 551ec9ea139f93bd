using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;

namespace EldeVex.Core.Services;

/// <summary>Состояние экрана "Поставки": поставки, списания, расходы из кассы и позиции склада для формы
/// новой поставки. Свежие — сверху; <see cref="PeriodTotal"/> — сумма затрат по показанным поставкам.</summary>
public sealed partial class SuppliesStore : ObservableObject
{
    private readonly SuppliesApi _api;

    public ObservableCollection<SupplyDto> Supplies { get; } = new();

    /// <summary>Позиции склада для формы новой поставки.</summary>
    public ObservableCollection<StockItemDto> StockItems { get; } = new();

    public ObservableCollection<WriteOffItemDto> WriteOffs { get; } = new();
    [ObservableProperty] private long _writeOffsTotal;

    /// <summary>Расходы из кассы — НЕ влияют на <see cref="PeriodTotal"/>/Supplies.</summary>
    public ObservableCollection<KassaExpenseDto> Expenses { get; } = new();

    /// <summary>Категории расходов. Грузятся отдельно — через <see cref="LoadExpenseCategoriesAsync"/>.</summary>
    public ObservableCollection<ExpenseCategoryDto> ExpenseCategories { get; } = new();
    [ObservableProperty] private long _expensesTotal;

    /// <summary>true — <see cref="LoadExpenseCategoriesAsync"/> завершилась успешно, даже если вернулся
    /// пустой список. Сбрасывается в <see cref="Reset"/>.</summary>
    [ObservableProperty] private bool _areExpenseCategoriesResolved;

    /// <summary>Поколение выборки расходов: ответ устаревшего запроса отбрасывается.</summary>
    private int _expensesRequest;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _lastError;
    [ObservableProperty] private bool _isResolved;

    public SuppliesStore(SuppliesApi api) => _api = api;

    /// <summary>Списания и их итог. При ошибке остаётся последний вид.</summary>
    public async Task RefreshWriteOffsAsync(CancellationToken ct = default)
    {
        try
        {
            var dto = await _api.WriteOffsAsync(ct);
            WriteOffs.Clear();
            foreach (var item in dto.Items) WriteOffs.Add(item);
            WriteOffsTotal = dto.TotalCost;
        }
        catch (OperationCanceledException) { /* отменено */ }
        catch (Exception) { /* роль / сеть: последний вид */ }
    }

    /// <summary>Создаёт списание; затем в фоне перечитываются списания и позиции склада.</summary>
    public async Task<WriteOffListDto> WriteOffAsync(CreateWriteOffRequestDto body, string idempotencyKey,
        CancellationToken ct = default)
    {
        var updated = await _api.WriteOffAsync(body, idempotencyKey, ct);
        // Fire-and-forget, without the caller's token. Both refreshes swallow their own errors, so
        // a failed reload never fails the write-off already made.
        _ = RefreshWriteOffsAsync();
        // Остатки изменились — позиции склада перечитываются.
        _ = LoadStockItemsAsync();
        return updated;
    }

    /// <summary>Расходы из кассы и их итог; ответ устаревшего запроса отбрасывается.</summary>
    public async Task RefreshExpensesAsync(CancellationToken ct = default)
    {
        // Each call takes a new generation number. Only the latest call may write Expenses and
        // ExpensesTotal, so a slow earlier response cannot overwrite a newer one.
        int request = ++_expensesRequest;
        try
        {
            var dto = await _api.ExpensesAsync(ct);
            // A stale response is dropped without touching the list. Errors from a stale call are
            // still swallowed below.
            if (request != _expensesRequest) return;   // устаревший ответ
            Expenses.Clear(); foreach (var item in dto.Items) Expenses.Add(item);
            ExpensesTotal = dto.Total;
        }
        catch (OperationCanceledException) { /* отменено */ }
        catch (Exception) { /* сеть: последний вид */ }
    }

    /// <summary>Категории расходов. При ошибке остаётся последний вид.</summary>
    public async Task LoadExpenseCategoriesAsync(CancellationToken ct = default)
    {
        try
        {
            var items = await _api.ExpenseCategoriesAsync(ct);
            ExpenseCategories.Clear(); foreach (var item in items) ExpenseCategories.Add(item);
            // Set only after a successful call, so an empty category list still counts as
            // resolved, while a failure leaves the flag unchanged.
            AreExpenseCategoriesResolved = true;
        }
        catch (OperationCanceledException) { /* отменено */ }
        catch (Exception) { /* сеть: последний вид */ }
    }

    /// <summary>Создаёт расход. Ответ добавляется в список локально (если его там ещё нет), затем
    /// список перечитывается в фоне.</summary>
    public async Task<KassaExpenseDto> CreateExpenseAsync(CreateKassaExpenseRequestDto body,
        string idempotencyKey, CancellationToken ct = default)
    {
        var created = await _api.CreateExpenseAsync(body, idempotencyKey, ct);
        // Matching by Id keeps the entry from being added and counted in ExpensesTotal twice if a
        // refresh already brought it in.
        if (!Expenses.Any(e => e.Id == created.Id))
        {
            // Insert at the top to keep newest-first order until the refresh replaces the list and
            // total with server values.
            Expenses.Insert(0, created);
            ExpensesTotal += created.Amount;
        }
        _ = RefreshExpensesAsync();
        return created;
    }

    /// <summary>Сумма затрат по ПОКАЗАННЫМ поставкам. Пересчитывается при каждом обновлении списка.</summary>
    public long PeriodTotal
    {
        get { long sum = 0; foreach (var s in Supplies) sum += s.TotalCost; return sum; }
    }

    /// <summary>Перечитывает список поставок; ошибка попадает в <see cref="LastError"/>.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        try
        {
            var fresh = await _api.ListAsync(ct: ct);
            Replace(fresh);
            // LastError is cleared only after a successful load. Cancellation leaves the previous
            // error and IsResolved as they were.
            LastError = null;
            IsResolved = true;
        }
        catch (OperationCanceledException) { /* отменено */ }
        catch (Exception e) { LastError = e.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>Позиции склада для формы новой поставки. При ошибке остаётся последний вид.</summary>
    public async Task LoadStockItemsAsync(CancellationToken ct = default)
    {
        try
        {
            var items = await _api.StockItemsAsync(ct);
            StockItems.Clear();
            foreach (var d in items) StockItems.Add(d);
        }
        catch (OperationCanceledException) { /* отменено */ }
        catch (Exception) { /* сеть: последний вид */ }
    }

    /// <summary>Создаёт поставку; она добавляется в начало списка, позиции склада перечитываются в фоне.</summary>
    public async Task<SupplyDto> CreateAsync(CreateSupplyRequestDto body, CancellationToken ct = default)
    {
        var created = await _api.CreateAsync(body, ct);
        Supplies.Insert(0, created);
        // PeriodTotal is computed and raises no change by itself; inserting into Supplies must be
        // followed by this notification.
        OnPropertyChanged(nameof(PeriodTotal));
        _ = LoadStockItemsAsync();
        return created;
    }

    /// <summary>Сброс состояния.</summary>
    public void Reset()
    {
        Supplies.Clear();
        StockItems.Clear();
        WriteOffs.Clear();
        WriteOffsTotal = 0;
        Expenses.Clear();
        ExpensesTotal = 0;
        ExpenseCategories.Clear();
        AreExpenseCategoriesResolved = false;
        LastError = null;
        IsResolved = false;
        // Supplies.Clear alone does not notify PeriodTotal, so this makes bindings see 0.
        OnPropertyChanged(nameof(PeriodTotal));
    }

    /// <summary>Поэлементное обновление без моргания списка при периодическом рефреше.</summary>
    private void Replace(List<SupplyDto> fresh)
    {
        for (int i = 0; i < fresh.Count; i++)
        {
            if (i < Supplies.Count)
            {
                // Rows are matched by position and Id only; a row with the same Id keeps its
                // existing object, so unchanged lists cause no UI churn.
                if (Supplies[i].Id != fresh[i].Id) Supplies[i] = fresh[i];
            }
            else Supplies.Add(fresh[i]);
        }
        while (Supplies.Count > fresh.Count) Supplies.RemoveAt(Supplies.Count - 1);
        OnPropertyChanged(nameof(PeriodTotal));
    }
}
