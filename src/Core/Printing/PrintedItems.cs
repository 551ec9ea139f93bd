using System.Text.Encodings.Web;
using System.Text.Json;
using EldeVex.Core.Offline;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

/// <summary>
/// Всё, что ушло на кухонный принтер — по заказу и принтеру, с количеством:
/// повторное добавление уже напечатанного позиций выходит только тогда, когда
/// их стало больше, а не повторяется вместе со старыми.
///
/// Хранятся два параллельных учёта: <see cref="_printed"/> — всё, что описано в
/// задании, даже если принтер ещё не подтвердил; <see cref="_confirmed"/> —
/// только напечатанное. Нужны оба: задание на задание не наслаивается (иначе
/// отмена позиции вычла бы её дважды), а после рестарта — по осторожности —
/// возвращается только подтверждённое (иначе два дня считались бы
/// напечатанным заказ, которого бумага не видела).
/// </summary>
public sealed class PrintedItems
{
    private static readonly JsonSerializerOptions FileOptions =
        AppJsonContext.CreateOptions(indented: true, JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
    /// <summary>
    /// This is a short debounce, so rapid confirm and rekey calls share one write.
    /// </summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Через столько без касаний подтверждённое при загрузке с диска забывается:
    /// иначе стол с тем же номером казался бы уже напечатанным, и все его новые
    /// позиции пропадали бы с бумаги. Два дня — длиннее, чем живёт любой заказ.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(2);

    private readonly string? _path;
    private readonly Lock _gate = new();
    private readonly Lock _saveGate = new();
    private bool _saveScheduled;

    private readonly Dictionary<string, Dictionary<string, int>> _printed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, int>> _confirmed = new(StringComparer.Ordinal);
    /// <summary>
    /// This holds only keys from _confirmed. Unconfirmed _printed entries are never timed or saved.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _touched = new(StringComparer.Ordinal);

    public PrintedItems(string? path = null)
    {
        _path = path;
        Load();
    }

    /// <summary>
    /// Сменённые номера заказов: старый → новый. По ним <see cref="Resolve"/>
    /// находит актуальный номер.
    /// </summary>
    private readonly Dictionary<string, string> _aliases = new(StringComparer.Ordinal);

    /// <summary>
    /// Номера позиций, уже учтённых <see cref="MarkOnce"/>, по ключу принтер|заказ:
    /// повторная отметка той же позиции не считается заново.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _counted = new(StringComparer.Ordinal);

    /// <summary>
    /// Возвращает то, чего на принтере ещё нет сверх уже учтённого, и сразу
    /// записывает это в учёт напечатанного.
    /// </summary>
    public IReadOnlyList<ReceiptItem> Claim(string printerId, string orderId,
        IReadOnlyList<ReceiptItem> items)
    {
        lock (_gate)
        {
            // Renumbered orders are resolved first, so claims made under an old number keep
            // counting against the same ledger entry.
            var key = Key(printerId, Resolve(orderId));
            if (!_printed.TryGetValue(key, out var map))
            {
                map = new(StringComparer.Ordinal);
                _printed[key] = map;
            }

            // Складываем повторы позиции (один и тот же DeltaKey) в одну строку.
            var order = new List<string>();
            // Lines sharing a DeltaKey are summed before comparing. Lines of 1 and 2 against a
            // record of 2 give one line of 1, not two lines compared separately.
            var merged = new Dictionary<string, ReceiptItem>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                if (merged.TryGetValue(item.DeltaKey, out var existing))
                    merged[item.DeltaKey] = existing.WithQuantity(existing.Quantity + item.Quantity);
                else
                {
                    merged[item.DeltaKey] = item;
                    // The separate list keeps output in the order items first appeared, rather
                    // than relying on dictionary enumeration order.
                    order.Add(item.DeltaKey);
                }
            }

            var result = new List<ReceiptItem>(order.Count);
            foreach (var itemKey in order)
            {
                var item = merged[itemKey];
                map.TryGetValue(itemKey, out var printed);
                // For example, 5 wanted and 3 already recorded prints 2 and records 5. A quantity
                // that dropped below the recorded one prints nothing and does not lower the
                // record.
                var delta = item.Quantity - printed;
                if (delta <= 0) continue;

                result.Add(item.WithQuantity(delta));
                map[itemKey] = printed + delta;
            }

            return result;
        }
    }

    /// <summary>
    /// Задание, которое так и не ушло, возвращает своё: иначе это число навсегда
    /// расходилось бы с бумагой, и позже пришедшие позиции не выходили вовсе.
    /// </summary>
    /// <remarks>
    /// Вычитаются только переданные позиции и их количество; учтённое сверх
    /// этого остаётся.
    /// </remarks>
    public void Release(string printerId, string orderId, IReadOnlyList<ReceiptItem> items)
    {
        lock (_gate)
        {
            var key = Key(printerId, Resolve(orderId));
            if (!_printed.TryGetValue(key, out var map))
                return;

            foreach (var item in items)
            {
                // A key that was never recorded gives 0 minus the quantity, which is negative, so
                // the entry is removed rather than going below zero. For example, 5 recorded and 2
                // released leaves 3, while 7 released removes it.
                var left = map.GetValueOrDefault(item.DeltaKey) - item.Quantity;
                if (left > 0)
                    map[item.DeltaKey] = left;
                else
                    map.Remove(item.DeltaKey);
            }

            // Dropping the empty map makes Delta return the whole list again for this printer and
            // order.
            if (map.Count == 0)
                _printed.Remove(key);
        }
    }

    /// <summary>
    /// Недостающее сверх уже учтённого на этом принтере — без записи в учёт.
    /// Если по заказу на принтере ничего не учтено, возвращается всё.
    /// </summary>
    public IReadOnlyList<ReceiptItem> Delta(string printerId, string orderId,
        IReadOnlyList<ReceiptItem> items)
    {
        Dictionary<string, int>? map;
        lock (_gate)
            map = _printed.GetValueOrDefault(Key(printerId, Resolve(orderId))) is { } current
                ? new Dictionary<string, int>(current, StringComparer.Ordinal)
                : null;

        if (map == null) return items;

        var result = new List<ReceiptItem>(items.Count);
        foreach (var item in items)
        {
            var printed = map.GetValueOrDefault(item.DeltaKey);
            var delta = item.Quantity - printed;
            if (delta > 0)
                result.Add(item.WithQuantity(delta));
        }

        return result;
    }

    /// <summary>
    /// Что именно подано в очередь: иначе сбой задания помечал бы как напечатанное
    /// всё, включая позиции, которых на нём не было.
    /// </summary>
    /// <remarks>
    /// Суммируем, а не заменяем: повторная отметка под тем же ключом не затирает
    /// прежнюю.
    /// </remarks>
    public void Mark(string printerId, string orderId, IReadOnlyList<ReceiptItem> items)
    {
        lock (_gate)
        {
            var key = Key(printerId, Resolve(orderId));
            if (!_printed.TryGetValue(key, out var map))
            {
                map = new(StringComparer.Ordinal);
                _printed[key] = map;
            }

            foreach (var item in items)
                map[item.DeltaKey] = map.GetValueOrDefault(item.DeltaKey) + item.Quantity;
        }
    }

    /// <summary>
    /// Отмечает позиции напечатанными и подтверждёнными. Позиция с номером, уже
    /// отмеченная под этим ключом, повторно не считается.
    /// </summary>
    public void MarkOnce(string printerId, string orderId, IReadOnlyList<ReceiptItem> items)
    {
        if (items.Count == 0)
            return;

        lock (_gate)
        {
            var key = Key(printerId, Resolve(orderId));
            if (!_counted.TryGetValue(key, out var done))
            {
                done = new(StringComparer.Ordinal);
                _counted[key] = done;
            }

            foreach (var item in items)
            {
                var id = item.ItemId;
                // Items with a null or empty ItemId are never deduplicated and are added every
                // time.
                if (id is { Length: > 0 } && !done.Add(id))
                    continue;

                if (!_printed.TryGetValue(key, out var map))
                {
                    map = new(StringComparer.Ordinal);
                    _printed[key] = map;
                }

                map[item.DeltaKey] = map.GetValueOrDefault(item.DeltaKey) + item.Quantity;
                // MarkOnce writes to both ledgers, so these items survive a restart once saved.
                ConfirmLocked(key, item.DeltaKey, item.Quantity);
            }
        }

        ScheduleSave();
    }

    /// <summary>
    /// Что бумага видела наверняка. Файл хранит только такое, и после рестарта
    /// поднимается только оно.
    /// </summary>
    public void Confirm(string printerId, string orderId, IReadOnlyList<ReceiptItem> items)
    {
        if (items.Count == 0)
            return;

        lock (_gate)
        {
            var key = Key(printerId, Resolve(orderId));
            foreach (var item in items)
                ConfirmLocked(key, item.DeltaKey, item.Quantity);
        }

        ScheduleSave();
    }

    /// <summary>Вызывается под <see cref="_gate"/>: добавляет к подтверждённому и
    /// отмечает время касания ключа.</summary>
    private void ConfirmLocked(string key, string itemKey, int quantity)
    {
        if (!_confirmed.TryGetValue(key, out var map))
        {
            map = new(StringComparer.Ordinal);
            _confirmed[key] = map;
        }

        map[itemKey] = map.GetValueOrDefault(itemKey) + quantity;
        // This timestamp is what Load compares against Retention. Only confirmed keys carry one.
        _touched[key] = DateTimeOffset.Now;
    }

    /// <summary>
    /// Переносит учёт оставшихся позиций на новый номер заказа: по каждой позиции —
    /// не больше оставленного и не больше учтённого за вычетом закрытого.
    /// </summary>
    public void Carry(string fromOrderId, string toOrderId,
        IReadOnlyDictionary<string, int> closedQty, IReadOnlyDictionary<string, int> keptQty)
    {
        lock (_gate)
        {
            var from = Resolve(fromOrderId);
            // _printed is never written to disk, so only the confirmed copy needs a touch time.
            CarryLocked(_printed, from, toOrderId, closedQty, keptQty, touch: false);
            CarryLocked(_confirmed, from, toOrderId, closedQty, keptQty, touch: true);
        }

        ScheduleSave();
    }

    private void CarryLocked(Dictionary<string, Dictionary<string, int>> maps, string from, string to,
        IReadOnlyDictionary<string, int> closedQty, IReadOnlyDictionary<string, int> keptQty, bool touch)
    {
        var suffix = "|" + from;
        // The keys are copied with ToList because the loop writes into the same dictionary.
        foreach (var key in maps.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
        {
            var map = maps[key];
            var kept = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only items listed in keptQty move. The source key is left as it is.
            foreach (var (itemKey, keptCount) in keptQty)
            {
                // Example: 5 recorded, 2 closed and 4 kept carries min(4, 3) = 3. If more was
                // closed than recorded, the result is not positive and nothing is carried.
                var printed = map.GetValueOrDefault(itemKey) - closedQty.GetValueOrDefault(itemKey);
                var carried = Math.Min(keptCount, printed);
                if (carried > 0)
                    kept[itemKey] = carried;
            }

            // With nothing to carry, an existing entry under the target key stays untouched.
            if (kept.Count == 0)
                continue;

            // Stripping the "|order" suffix leaves the printer id, so each printer's entry moves
            // to the same printer.
            var target = Key(key[..^suffix.Length], to);
            // The target map is replaced wholesale, not merged with what the new number already
            // had.
            maps[target] = kept;
            if (touch) _touched[target] = DateTimeOffset.Now;
        }
    }

    /// <summary>
    /// Заказ выбыл целиком: забываются все его учёты на всех принтерах и ссылки
    /// на его номер.
    /// </summary>
    public void ForgetOrder(string orderId)
    {
        lock (_gate)
        {
            var suffix = "|" + orderId;
            foreach (var key in _printed.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
                _printed.Remove(key);

            foreach (var key in _counted.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
                _counted.Remove(key);

            foreach (var key in _confirmed.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
            {
                _confirmed.Remove(key);
                _touched.Remove(key);
            }

            // Aliases are removed in both directions, both from this number and to it, so later
            // orders reusing the number don't resolve elsewhere.
            foreach (var alias in _aliases
                         .Where(a => a.Key == orderId || a.Value == orderId)
                         .Select(a => a.Key)
                         .ToList())
                _aliases.Remove(alias);
        }

        ScheduleSave();
    }

    /// <summary>
    /// Заказ получил новый номер: старый номер ведёт к новому через
    /// <see cref="Resolve"/>, а учёт под старым ключом сливается с учётом под
    /// новым (по каждой позиции — максимум).
    /// </summary>
    public void RekeyOrder(string oldId, string newId)
    {
        // Equal ids would create an alias pointing to itself.
        if (string.Equals(oldId, newId, StringComparison.Ordinal))
            return;

        lock (_gate)
        {
            _aliases[oldId] = newId;
            var suffix = "|" + oldId;

            foreach (var key in _printed.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
            {
                if (!_printed.Remove(key, out var map))
                    continue;

                var target = Key(key[..^suffix.Length], newId);
                if (!_printed.TryGetValue(target, out var targetMap))
                {
                    _printed[target] = map;
                    continue;
                }

                foreach (var (itemKey, count) in map)
                    targetMap[itemKey] = Math.Max(targetMap.GetValueOrDefault(itemKey), count);
            }

            foreach (var key in _counted.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
            {
                if (!_counted.Remove(key, out var done))
                    continue;

                var target = Key(key[..^suffix.Length], newId);
                if (_counted.TryGetValue(target, out var targetDone))
                    targetDone.UnionWith(done);
                else
                    _counted[target] = done;
            }

            foreach (var key in _confirmed.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
            {
                if (!_confirmed.Remove(key, out var map))
                    continue;

                var target = Key(key[..^suffix.Length], newId);
                // The touch time moves to the new key and restarts from now, so Retention counts
                // from the renumbering.
                _touched.Remove(key);
                _touched[target] = DateTimeOffset.Now;
                if (!_confirmed.TryGetValue(target, out var targetMap))
                {
                    _confirmed[target] = map;
                    continue;
                }

                // Обоими учётами: иначе после перезапуска бумага вернула бы позиции,
                // которые уже напечатались под старым ключом.

                foreach (var (itemKey, count) in map)
                    targetMap[itemKey] = Math.Max(targetMap.GetValueOrDefault(itemKey), count);
            }
        }

        ScheduleSave();
    }

    public void Clear()
    {
        lock (_gate)
        {
            _printed.Clear();
            _counted.Clear();
            _confirmed.Clear();
            _touched.Clear();
            _aliases.Clear();
        }

        ScheduleSave();
    }

    /// <summary>
    /// При выходе из программы отложенная запись уже не случится: без этого
    /// последние печатки — ровно те, которых мы больше всего боимся потерять.
    /// </summary>
    public void Flush()
    {
        // Clearing the flag makes any pending delayed write return without writing, and the state
        // is then saved here synchronously.
        lock (_saveGate)
            _saveScheduled = false;

        Save();
    }

    private void ScheduleSave()
    {
        if (_path == null)
            return;

        lock (_saveGate)
        {
            if (_saveScheduled)
                return;

            _saveScheduled = true;
        }

        // Only one delayed write is pending at a time, so a burst of changes within SaveDelay
        // becomes a single file write.
        _ = Task.Delay(SaveDelay).ContinueWith(static (_, state) =>
        {
            var self = (PrintedItems)state!;
            lock (self._saveGate)
            {
                // Flush already cleared the flag and wrote the file.
                if (!self._saveScheduled)
                    return;

                // The flag is cleared before Save, so a change made during the write schedules
                // another one.
                self._saveScheduled = false;
            }

            self.Save();
        }, this, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    private void Load()
    {
        if (_path == null)
            return;

        try
        {
            if (!File.Exists(_path))
                return;

            var file = JsonSerializer.Deserialize<PrintedItemsFile>(File.ReadAllText(_path), FileOptions);
            if (file == null)
                return;

            // At is the last touch time. Entries untouched for longer than Retention are dropped
            // at startup.
            var cutoff = DateTimeOffset.Now - Retention;
            foreach (var entry in file.Orders)
            {
                if (entry.Key is not { Length: > 0 } || entry.At < cutoff)
                    continue;

                _confirmed[entry.Key] = new(entry.Items, StringComparer.Ordinal);
                // _printed is seeded only from confirmed counts, so items claimed but never
                // confirmed before a restart print again.
                _printed[entry.Key] = new(entry.Items, StringComparer.Ordinal);
                _touched[entry.Key] = entry.At;
                // Restoring the counted item ids keeps MarkOnce from counting the same items again
                // after a restart.
                if (entry.WaiterItems is { Count: > 0 } counted)
                    _counted[entry.Key] = new(counted, StringComparer.Ordinal);
            }

            if (_confirmed.Count > 0)
                AppLog.Info("printer", $"учёт напечатанного поднят с диска: заказов на принтерах — {_confirmed.Count}");
        }
        catch (Exception ex)
        {
            // A read failure is only logged, and the ledgers stay as far as they were filled, at
            // worst empty.
            AppLog.Warn("printer", "учёт напечатанного не прочитан: " + ex.Message);
        }
    }

    /// <summary>
    /// В файл уходит только <b>подтверждённое</b>.
    /// </summary>
    private void Save()
    {
        if (_path == null)
            return;

        try
        {
            var file = new PrintedItemsFile();
            lock (_gate)
            {
                // The snapshot is taken under _gate, but serialization and the file write happen
                // outside it, so claims are not blocked by disk I/O.
                foreach (var (key, map) in _confirmed)
                    file.Orders.Add(new()
                    {
                        Key = key,
                        At = _touched.GetValueOrDefault(key, DateTimeOffset.Now),
                        Items = new(map, StringComparer.Ordinal),
                        WaiterItems = _counted.TryGetValue(key, out var done) && done.Count > 0
                            ? [.. done]
                            : null
                    });
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            SafeFile.WriteAllText(_path, JsonSerializer.Serialize(file, FileOptions));
        }
        catch (Exception ex)
        {
            AppLog.Warn("printer", "учёт напечатанного не сохранился: " + ex.Message);
        }
    }

    /// <summary>
    /// Every ledger key has the form "printer|order". Suffix matching on "|" + order relies on
    /// this.
    /// </summary>
    private static string Key(string printerId, string orderId) => printerId + "|" + orderId;

    /// <summary>
    /// Идёт по цепочке сменённых номеров до последнего. Глубина ограничена, чтобы
    /// сомкнувшаяся в кольцо цепочка не зациклила.
    /// </summary>
    private string Resolve(string orderId)
    {
        var current = orderId;
        // A chain like a→b→a stops after 8 steps instead of looping. Chains longer than 8 stop at
        // the eighth number.
        for (var i = 0; i < 8 && _aliases.TryGetValue(current, out var next) && next != current; i++)
            current = next;

        return current;
    }
}

/// <summary>вид файла на диске.</summary>
public sealed class PrintedItemsFile
{
    public List<PrintedItemsEntry> Orders { get; set; } = [];
}

public sealed class PrintedItemsEntry
{
    public string? Key { get; set; }

    public DateTimeOffset At { get; set; }

    /// <summary>Номера позиций, уже учтённых под этим ключом: после перезапуска
    /// они повторно не считаются.</summary>
    public List<string>? WaiterItems { get; set; }

    /// <summary>Позиция → ушло штук.</summary>
    public Dictionary<string, int> Items { get; set; } = [];
}
