using System.Text.Json;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Security;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Offline;

/// <summary>
/// Журнал снятых и уменьшенных позиций заказа, ещё не подтверждённых сервером: по нему сервер
/// узнаёт, что именно убрали (для кухни и отчётов), а не только новый состав. Ключ — локальный
/// id заказа; журнал переживает перезапуск.
/// </summary>
public sealed class ItemChangeLog
{
    private readonly string _path;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, List<ItemChangeDto>> _changes;

    public ItemChangeLog(string? path = null)
    {
        _path = path ?? Path.Combine(AppPaths.DataDirectory, "item-changes.json");
        _changes = Load(_path);
    }

    /// <summary>Записывает изменение количества; без изменения ничего не пишет.</summary>
    public void Record(string localId, string dishId, string name, int fromQty, int toQty, decimal unitPrice,
        IReadOnlyList<string>? serverItemIds)
    {
        if (fromQty == toQty) return;
        lock (_gate)
        {
            if (!_changes.TryGetValue(localId, out var list)) _changes[localId] = list = new();
            list.Add(new ItemChangeDto
            {
                ChangeId = Guid.NewGuid().ToString("N"),
                DishId = dishId,
                Name = name,
                FromQty = fromQty,
                ToQty = toQty,
                UnitPrice = unitPrice,
                ServerItemIds = serverItemIds?.ToList(),
            });
            Save();
        }
    }

    /// <summary>Неподтверждённые изменения заказа по порядку записи.</summary>
    public IReadOnlyList<ItemChangeDto> Pending(string localId)
    {
        lock (_gate) return _changes.TryGetValue(localId, out var list) ? list.ToList() : [];
    }

    /// <summary>Сервер принял эти изменения: они уходят из журнала, записанные позже остаются.</summary>
    public void Confirm(string localId, IReadOnlyList<ItemChangeDto> changes)
        => Remove(localId, change => changes.Any(c => c.ChangeId == change.ChangeId));

    /// <summary>Возврат к прежнему состоянию: остаются только изменения из <paramref name="keep"/>.</summary>
    public void Revert(string localId, IReadOnlySet<string> keep)
        => Remove(localId, change => !keep.Contains(change.ChangeId));

    /// <summary>Забывает заказ целиком.</summary>
    public void Drop(string localId) => Remove(localId, _ => true);

    private void Remove(string localId, Func<ItemChangeDto, bool> match)
    {
        lock (_gate)
        {
            if (!_changes.TryGetValue(localId, out var list) || list.RemoveAll(c => match(c)) == 0) return;
            if (list.Count == 0) _changes.Remove(localId);
            Save();
        }
    }

    private static Dictionary<string, List<ItemChangeDto>> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize(File.ReadAllText(path), AppJsonContext.Default.ItemChangeJournal)
                    ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("orders", "журнал изменений позиций не прочитан: " + ex.Message);
        }
        return new();
    }

    private void Save()
    {
        try
        {
            SafeFile.WriteAllText(_path, JsonSerializer.Serialize(_changes, AppJsonContext.Default.ItemChangeJournal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("orders", "журнал изменений позиций не записан: " + ex.Message);
        }
    }
}
