using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Fiscal;

/// <summary>Единственный владелец журнала фискализации кассы.
///
/// Флажок «чек напечатан» и флажок «оплата записана в историю» — разные вещи, и склеивать их нельзя:
/// иначе касса, упавшая между ними, печатает второй чек.
/// На диск ложится одна строка в JSONL за переход, повтор с тем же внешним номером заменяет прежнюю запись.
/// Текущее состояние держится в памяти, диск читается один раз при запуске.
/// Выборки для сверки берутся из памяти, файл целиком при этом не перечитывается.</summary>
public sealed class FiscalJournal
{
    /// <summary>Журнал кассы не записался на диск. В ФР ничего не отправлено — отказ является точным.</summary>
    public const string RcNotWritten = "JOURNAL_NOT_WRITTEN";
    public const string MessageNotWritten =
        "Касса не смогла записать операцию в свой журнал на диске, поэтому на ФР её не отправила. "
        + "Проверьте, что на диске компьютера есть свободное место, и повторите.";

    /// <summary>Закрытые записи старше этого срока при переписывании файла теряют тела запросов и ответов.</summary>
    private static readonly TimeSpan SlimAfter = TimeSpan.FromDays(3);

    /// <summary>Сколько можно дописать поверх одного файла, прежде чем его переписать начисто.</summary>
    private const int CompactAfterAppends = 400;
    /// <summary>
    /// Output is not indented, so each record fits on one line. Relaxed escaping keeps Cyrillic
    /// text unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions LineOptions =
        Serialization.AppJsonContext.CreateOptions(indented: false, encoder: System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

    private readonly string? _path;
    private readonly Func<long> _nowMs;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, FiscalIntent> _items = new(StringComparer.Ordinal);
    private int _appendsSinceCompact;
    private bool _tailBroken;
    private bool _loadFailed;

    /// <summary>Сменилось состояние хотя бы одной операции — чтобы оболочка обновила открытые экраны.
    /// Сам журнал об экранах не знает.</summary>
    public event EventHandler? Changed;

    /// <param name="path">файл журнала. Без него журнал не хранится нигде, только в памяти.</param>
    /// <param name="nowMs">часы удержания; в тестах подменяются, иначе проверки ждали бы несколько дней.</param>
    public FiscalJournal(string? path, Func<long>? nowMs = null)
    {
        _path = path;
        // The default clock is UTC Unix milliseconds, the scale the slimming cutoff compares with
        // CreatedAt.
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Load();
    }

    public int Count { get { lock (_gate) return _items.Count; } }

    /// <summary>Заводит запись. В отличие от <see cref="Record"/> бросает при сбое записи на диск,
    /// поэтому им заводят операции до отправки на ФР: запись на диск стоит впереди отправки.</summary>
    /// <exception cref="FiscalJournalException">журнал на диске не записался — отправлять на ФР нельзя, слепая отправка плодит пробоины в подряд идущих номерах.</exception>
    public void Put(FiscalIntent item)
    {
        lock (_gate)
        {
            // Disk comes before memory here. If Append throws, the entry is neither in memory nor
            // sent to the printer, and Changed is not raised.
            Append(item);
            _items[item.ExternalId] = item;
            CompactIfDue();
        }
        // The event is raised after the lock is released, so handlers run without holding the
        // journal's lock.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Пишет переход; сбой записи на диск не бросает, а возвращает false — переход остаётся в памяти.</summary>
    public bool Record(FiscalIntent item)
    {
        bool written;
        lock (_gate)
        {
            // Memory comes first here, so a failed write still leaves the transition visible.
            // Persist's result is only reported back.
            _items[item.ExternalId] = item;
            written = Persist(item);
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return written;
    }

    /// <summary>Запись по внешнему номеру либо null.</summary>
    public FiscalIntent? Get(string externalId)
    {
        lock (_gate) return _items.GetValueOrDefault(externalId);
    }

    /// <summary>Копия текущих записей журнала.</summary>
    /// <returns>Текущие записи журнала.</returns>
    public IReadOnlyList<FiscalIntent> All()
    {
        lock (_gate) return [.. _items.Values];
    }

    /// <summary>Чеки заказа, новые первыми.</summary>
    public IReadOnlyList<FiscalIntent> ReceiptsOf(string orderKey) =>
        Select(i => i.Kind == FiscalIntent.KindReceipt && string.Equals(i.OrderKey, orderKey, StringComparison.Ordinal), newestFirst: true);

    /// <summary>Чеки и возвраты, о судьбе которых мы не знаем. Прочие операции сюда не входят.</summary>
    public IReadOnlyList<FiscalIntent> Unsettled() => Select(
        i => (i.Kind == FiscalIntent.KindReceipt || i.Kind == FiscalIntent.KindRefund)
             && i.State is FiscalIntent.Sending or FiscalIntent.Unknown);

    /// <summary>Чеки напечатаны, а оплата не записана.</summary>
    public IReadOnlyList<FiscalIntent> PaidOnFrOnly() => Select(
        i => i.Kind == FiscalIntent.KindReceipt && i.State == FiscalIntent.Done && !i.PaymentRecorded && !i.Orphan);

    /// <summary>Завершённые операции, о которых серверу ещё не сообщили: не чеки и чеки-сироты.</summary>
    public IReadOnlyList<FiscalIntent> Unreported() => Select(
        i => i.State == FiscalIntent.Done && !i.Reported && (i.Kind != FiscalIntent.KindReceipt || i.Orphan));

    /// <summary>Всё, чего оператор не видит сам или не может сделать сам, — для журнала экрана «касса».
    /// Последние записи; весь журнал в этот экран не выгружается.</summary>
    public IReadOnlyList<FiscalIntent> Attention() => Select(
        i => (i.Kind is not (FiscalIntent.KindReceipt or FiscalIntent.KindRefund)) ||
             (i.Kind == FiscalIntent.KindReceipt && i.State == FiscalIntent.Done && !i.PaymentRecorded && !i.Orphan) ||
             (i.Kind == FiscalIntent.KindRefund && i.State is FiscalIntent.Sending or FiscalIntent.Unknown),
        newestFirst: true, limit: 80);

    /// <summary>Отмечает, что оплата по записи записана.</summary>
    /// <param name="externalId">Внешний номер записи.</param>
    public void MarkPaymentRecorded(string externalId, long now) => Change(externalId, item => item with
    {
        PaymentRecorded = true, UpdatedAt = now,
    });

    /// <summary>
    /// An orphan receipt leaves PaidOnFrOnly and, once done, appears in Unreported.
    /// </summary>
    public void MarkOrphan(string externalId, string note, long now) => Change(externalId, item => item with
    {
        Orphan = true, Note = note, UpdatedAt = now,
    });

    public void MarkReported(string externalId, long now) => Change(externalId, item => item with { Reported = true, UpdatedAt = now });

    /// <summary>Выметает закрытые записи старше удержания. Открытая не выметается никогда.</summary>
    public int Prune(long ts)
    {
        int removed;
        lock (_gate)
        {
            // Ids are collected before removal so the dictionary is not changed while it is
            // enumerated. Only closed entries created before ts are removed.
            var gone = _items.Values.Where(i => i.CreatedAt < ts && IsClosed(i)).Select(i => i.ExternalId).ToList();
            foreach (var external in gone) _items.Remove(external);
            removed = gone.Count;
            // Выметенное уходит и из файла.
            if (removed > 0) TryCompact();
        }
        if (removed > 0) Changed?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    /// <summary>Переписывает файл по памяти — сводит воедино дописанное после выметания и после сбоя диска.</summary>
    public void Compact()
    {
        lock (_gate) TryCompact();
    }

    /// <summary>Закрытая запись — отклонена, либо чек напечатан и оплата записана, либо операция завершена и доложена серверу.</summary>
    private static bool IsClosed(FiscalIntent i) => i.State is FiscalIntent.Rejected
                                                    || (i.State == FiscalIntent.Done && i.Kind == FiscalIntent.KindReceipt && i.PaymentRecorded)
                                                    || (i.State == FiscalIntent.Done && i.Reported);

    private IReadOnlyList<FiscalIntent> Select(Func<FiscalIntent, bool> filter, bool newestFirst = false, int? limit = null)
    {
        List<FiscalIntent> rows;
        // Filtering runs under the lock. Sorting runs on the copy after the lock is released.
        lock (_gate) rows = _items.Values.Where(filter).ToList();
        rows.Sort(newestFirst
            ? (a, b) => b.CreatedAt == a.CreatedAt ? string.CompareOrdinal(b.ExternalId, a.ExternalId) : b.CreatedAt.CompareTo(a.CreatedAt)
            : (a, b) => a.CreatedAt.CompareTo(b.CreatedAt));
        // With a limit of 80 and 200 matches, the first 80 after sorting are returned.
        return limit is { } n && rows.Count > n ? rows.GetRange(0, n) : rows;
    }

    private void Change(string externalId, Func<FiscalIntent, FiscalIntent> change)
    {
        lock (_gate)
        {
            // An unknown id is ignored and no Changed event is raised.
            if (!_items.TryGetValue(externalId, out var item)) return;
            var changed = change(item);
            _items[externalId] = changed;
            // A write failure is not surfaced here; the change stays in memory.
            Persist(changed);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Дозаписывает строку, а не переписывает всё целиком — иначе растущее число строк долго шло бы по диску.
    /// Последняя запись выигрывает при перечитывании.</summary>
    private bool Persist(FiscalIntent item)
    {
        // After a broken write, appending could land behind a torn line. So the whole file is
        // rewritten from memory, which already holds this item.
        if (_tailBroken) return TryCompact();
        try { Append(item); }
        catch (FiscalJournalException)
        {
            // Переход уже в памяти, на диск попадёт при следующей удачной записи или следующем запуске.
            return false;
        }
        CompactIfDue();
        return true;
    }

    private void Append(FiscalIntent item)
    {
        if (_path is null) return;
        // Файл не переписался начисто — значит, за неочищенным хвостом нельзя продолжать запись.
        if (_tailBroken && !TryCompact()) throw new FiscalJournalException("Касса не смогла записать операцию в журнал ФР на диске.", new IOException("файл журнала не удалось переписать после сорванной записи"));
        try
        {
            string line = JsonSerializer.Serialize(item, LineOptions) + "\n";
            using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
            stream.Write(System.Text.Encoding.UTF8.GetBytes(line));
            // The write is forced to disk, so the entry is stored before Put returns and the
            // operation is sent.
            stream.Flush(flushToDisk: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A partial line may now sit at the end of the file. Every later write goes through a
            // full rewrite until one succeeds.
            _tailBroken = true;
            Services.AppLog.Error("fiscal", "журнал ФР не записан: " + ex.Message);
            throw new FiscalJournalException("Касса не смогла записать операцию в журнал ФР на диске.", ex);
        }
        // This is counted only after the flush succeeds. With no file the counter never grows.
        _appendsSinceCompact++;
    }

    private void CompactIfDue()
    {
        // Every 400 appends the file is rewritten, so repeated transitions collapse to one line
        // per id.
        if (_appendsSinceCompact >= CompactAfterAppends) TryCompact();
    }

    /// <summary>Переписывает файл целиком по содержимому памяти.</summary>
    private bool TryCompact()
    {
        if (_path is null) return true;
        // Memory holds only part of the file, so rewriting from it would drop unread entries.
        if (_loadFailed) return false;
        try
        {
            // The cutoff is now minus three days, 259,200,000 ms. For now = 1,000,000,000 it is
            // 740,800,000.
            long slimAfter = _nowMs() - (long)SlimAfter.TotalMilliseconds;
            var text = new System.Text.StringBuilder();
            // Sorting by creation time, then by ordinal id, gives rewrites a stable order. ToList
            // fixes the set before entries are replaced below.
            foreach (var item in _items.Values.OrderBy(i => i.CreatedAt).ThenBy(i => i.ExternalId, StringComparer.Ordinal).ToList())
            {
                var line = item;
                // У старой закрытой операции тела запроса и ответа больше не нужны — убираем их и в памяти.
                if (item.CreatedAt < slimAfter && IsClosed(item) && (item.RequestJson.Length > 0 || item.ResponseJson is not null))
                {
                    // PayJson is dropped too. The slim copy replaces the entry in memory as well
                    // as in the file.
                    line = item with { RequestJson = string.Empty, ResponseJson = null, PayJson = null };
                    _items[item.ExternalId] = line;
                }
                text.Append(JsonSerializer.Serialize(line, LineOptions)).Append('\n');
            }
            EldeVex.Core.Offline.SafeFile.WriteAllText(_path, text.ToString());
            _appendsSinceCompact = 0;
            // A successful rewrite replaces any torn tail, so appending may resume.
            _tailBroken = false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Services.AppLog.Warn("fiscal", "журнал ФР не переписан начисто: " + ex.Message);
            return false;
        }
    }

    /// <summary>Одна строка кривая — теряется только она.
    /// Журнал только для памяти (без файла) с диска не грузится.</summary>
    private void Load()
    {
        if (_path is null) return;
        try
        {
            // The directory is created up front so the first append does not fail on a missing
            // folder.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            if (!File.Exists(_path)) return;
            // Blank lines are not counted, so a file holding only blank lines is not rewritten.
            int skipped = 0, total = 0;
            foreach (var line in File.ReadLines(_path, System.Text.Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                total++;
                try
                {
                    var item = JsonSerializer.Deserialize<FiscalIntent>(line, LineOptions);
                    // A line without an id counts as damaged, since the id is the dictionary key.
                    if (item is null || string.IsNullOrEmpty(item.ExternalId)) { skipped++; continue; }
                    // A later line for the same id overwrites the earlier one, so the last
                    // transition read wins.
                    _items[item.ExternalId] = item;
                }
                catch (JsonException) { skipped++; }
            }
            if (skipped > 0) Services.AppLog.Warn("fiscal", $"в журнале ФР пропущено испорченных строк: {skipped}");
            // Сжатие разово при запуске сводит хвост записей в одну строку на операцию.
            if (total > 0 && !TryCompact()) _tailBroken = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure leaves whatever was loaded so far; the constructor does not throw.
            _loadFailed = true;
            Services.AppLog.Error("fiscal", "журнал ФР не прочитан: " + ex.Message);
        }
    }
}
