using System.Text.Json;
using System.Text.Json.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

/// <summary>
/// Учёт печати листов официанта по принтерам. То, что сейчас в печати, хранится
/// только в памяти; напечатанное, но не подтверждённое, снятое насовсем и
/// напечатанное частично сохраняется на диск, чтобы после перезапуска лист
/// не напечатался повторно.
/// </summary>
internal sealed class TicketLedger
{
    /// <summary>Сколько хранить записи учёта</summary>
    private static readonly TimeSpan Retention = TimeSpan.FromHours(12);

    /// <summary>Задержка, за которую изменения собираются в одно сохранение</summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>Чек в печати: результатов ждём столько, сколько у него заданий</summary>
    private sealed class Held
    {
        /// <summary>
        /// Set from the job count by Track. Each JobFinished lowers it, and the verdict comes at
        /// zero.
        /// </summary>
        public int Pending { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// One dropped failure is enough to close the ticket for good.
        /// </summary>
        public bool Dropped { get; set; }
        public List<long> Jobs { get; } = [];
        /// <summary>
        /// Seeded with printers from earlier partial attempts, so a retry can skip them.
        /// </summary>
        public HashSet<string> PrintedOn { get; } = new(StringComparer.Ordinal);
    }

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Held> _held = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _printed = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept in memory only; Save never writes it.
    /// </summary>
    private readonly HashSet<string> _settled = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _declined = new(StringComparer.Ordinal);

    private readonly string? _path;
    private readonly Lock _saveGate = new();
    private bool _saveScheduled;

    /// <summary>Текущее время; для проверок подменяется</summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    public TicketLedger(string? path = null)
    {
        _path = path;
        Load();
    }

    private static readonly JsonSerializerOptions FileOptions =
        EldeVex.Core.Serialization.AppJsonContext.CreateOptions(indented: true);

    public bool HasHeld
    {
        get { lock (_gate) return _held.Count > 0; }
    }

    /// <summary>Все чеки, взятые в печать</summary>
    public List<string> HeldIds()
    {
        // Returns a copy, so callers can iterate without holding the lock.
        lock (_gate) return [.. _held.Keys];
    }

    /// <summary>Из переданных чеков те, что напечатаны, но ещё не подтверждены</summary>
    public List<string> Unacked(IEnumerable<string> ids)
    {
        lock (_gate) return [.. ids.Where(_printed.ContainsKey)];
    }

    /// <summary>
    /// Принтеры, на которых чек уже напечатан прошлыми попытками, провалившимися
    /// на других принтерах
    /// </summary>
    public IReadOnlySet<string> PrintedOn(string id)
    {
        lock (_gate)
            return _printedOn.TryGetValue(id, out var p)
                ? new HashSet<string>(p.Printers, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>Чеки, которые сейчас забираются в печать</summary>
    private readonly HashSet<string> _claiming = new(StringComparer.Ordinal);

    /// <summary>Чеки, напечатанные лишь на части принтеров, со списком этих принтеров</summary>
    private readonly Dictionary<string, PrintedTicket> _printedOn = new(StringComparer.Ordinal);

    /// <summary>
    /// Отмечает как забираемые чеки, которые ещё не в печати и не закрыты;
    /// возвращает отмеченные этим вызовом
    /// </summary>
    public List<string> BeginClaim(IEnumerable<string> ids)
    {
        var won = new List<string>();
        lock (_gate)
        {
            foreach (var id in ids)
            {
                // A ticket in any of these states, or already being claimed, is not returned; a
                // repeated id is returned once.
                if (_settled.Contains(id) || _declined.ContainsKey(id)
                    || _printed.ContainsKey(id) || _held.ContainsKey(id)) continue;
                if (_claiming.Add(id)) won.Add(id);
            }
        }
        return won;
    }

    /// <summary>Снимает отметку с чеков, забрать которые не удалось</summary>
    public void ClaimFailed(IEnumerable<string> ids)
    {
        lock (_gate) _claiming.ExceptWith(ids);
    }

    /// <summary>Берёт в печать забранные чеки; остальные только теряют отметку</summary>
    public List<string> Claimed(IEnumerable<string> requested, IEnumerable<string> won)
    {
        var winners = won.ToHashSet(StringComparer.Ordinal);
        var accepted = new List<string>();
        lock (_gate)
        {
            foreach (var id in requested)
            {
                // Remove runs first, so every requested id loses its claiming mark even when it
                // was not won.
                if (!_claiming.Remove(id) || !winners.Contains(id)) continue;
                var held = new Held();
                // Принтеры, где чек уже напечатан прошлой попыткой
                if (_printedOn.TryGetValue(id, out var p)) held.PrintedOn.UnionWith(p.Printers);
                _held[id] = held;
                accepted.Add(id);
            }
        }
        return accepted;
    }

    /// <summary>Запоминает задания печати чека; по их числу ждём результатов</summary>
    public void Track(string id, IEnumerable<long> jobIds)
    {
        lock (_gate)
        {
            if (!_held.TryGetValue(id, out var held)) return;
            held.Jobs.AddRange(jobIds);
            // Pending restarts at the total job count, so a second call adds jobs rather than
            // replacing them.
            held.Pending = held.Jobs.Count;
        }
    }

    /// <summary>Снимает чек с печати; при forGood он закрывается насовсем</summary>
    public void Abandon(string id, bool forGood)
    {
        lock (_gate)
        {
            // Later JobFinished results for this ticket return None.
            _held.Remove(id);
            if (forGood) _settled.Add(id);
        }
    }

    /// <summary>Чек напечатан целиком и ждёт подтверждения</summary>
    public void MarkPrinted(string id)
    {
        lock (_gate)
        {
            _held.Remove(id);
            _printedOn.Remove(id);
            _printed[id] = Now();
        }
        ScheduleSave();
    }

    /// <summary>Результат одного задания; решение выносится, когда закончились все задания чека</summary>
    public TicketVerdict JobFinished(string id, string printerId, PrintOutcome outcome)
    {
        var verdict = TicketVerdict.None;
        lock (_gate)
        {
            // Results for a ticket no longer held, for example after Abandon or Renewed, are
            // ignored and nothing is saved.
            if (!_held.TryGetValue(id, out var held)) return TicketVerdict.None;
            held.Pending--;
            if (outcome.Ok)
            {
                held.PrintedOn.Add(printerId);
            }
            else
            {
                held.Failed = true;
                held.Dropped |= outcome.Dropped;
            }
            // Still waiting for other jobs; nothing changes on disk yet.
            if (held.Pending > 0) return TicketVerdict.None;

            _held.Remove(id);
            if (!held.Failed)
            {
                // Все принтеры напечатали: чек ждёт подтверждения
                _printedOn.Remove(id);
                _printed[id] = Now();
                verdict = TicketVerdict.Ack;
            }
            else if (held.Dropped)
            {
                // A failure marked Dropped outweighs any success on other printers, so the ticket
                // is declined and BeginClaim skips it from then on.
                _printedOn.Remove(id);
                _declined[id] = Now();
                verdict = TicketVerdict.ReleaseForGood;
            }
            else
            {
                // Example: A and C print, B fails without Dropped. The ticket is released with A
                // and C remembered, and Claimed seeds the next attempt with them. With no success
                // at all, an earlier entry is kept.
                if (held.PrintedOn.Count > 0)
                    _printedOn[id] = new PrintedTicket { At = Now(), Printers = [.. held.PrintedOn] };
                verdict = TicketVerdict.Release;
            }
        }
        ScheduleSave();
        return verdict;
    }

    /// <summary>Подтверждённые чеки закрываются насовсем</summary>
    public void Acked(IEnumerable<string> ids)
    {
        var any = false;
        lock (_gate)
        {
            // Only ids awaiting confirmation move to _settled; others are ignored.
            foreach (var id in ids)
                if (_printed.Remove(id))
                {
                    _settled.Add(id);
                    any = true;
                }
        }
        if (any) ScheduleSave();
    }

    /// <summary>
    /// Снимает с печати запрошенные чеки, которых нет среди всё ещё ожидающих;
    /// возвращает их задания
    /// </summary>
    public List<long> Renewed(IEnumerable<string> requested, IEnumerable<string> stillHeld)
    {
        var alive = stillHeld.ToHashSet(StringComparer.Ordinal);
        var forgotten = new List<long>();
        lock (_gate)
        {
            // Returns the job ids of removed tickets; JobFinished ignores results that arrive for
            // them later.
            foreach (var id in requested)
                if (!alive.Contains(id) && _held.Remove(id, out var held))
                    forgotten.AddRange(held.Jobs);
        }
        return forgotten;
    }

    private void ScheduleSave()
    {
        // Without a path the ledger lives only in memory.
        if (_path is null) return;
        lock (_saveGate)
        {
            // Changes within SaveDelay share one write, which takes the state as it is when the
            // timer fires.
            if (_saveScheduled) return;
            _saveScheduled = true;
        }
        Task.Delay(SaveDelay).ContinueWith(_ =>
        {
            lock (_saveGate)
            {
                // Flush clears the flag, so a timer that fires afterwards skips its save.
                if (!_saveScheduled) return;
                _saveScheduled = false;
            }
            Save();
        }, TaskScheduler.Default);
    }

    public void Flush()
    {
        // Writes now, on the calling thread.
        lock (_saveGate) _saveScheduled = false;
        Save();
    }

    private void Load()
    {
        if (_path is null) return;
        try
        {
            if (!File.Exists(_path)) return;
            var f = JsonSerializer.Deserialize<TicketLedgerFile>(File.ReadAllText(_path), FileOptions);
            if (f is null) return;
            // Expired entries are not restored: with 12 hours retention, an entry 13 hours old is
            // skipped.
            var cutoff = DateTimeOffset.Now - Retention;
            foreach (var (id, at) in f.Declined.Where(e => e.Value >= cutoff)) _declined[id] = at;
            foreach (var (id, at) in f.Printed.Where(e => e.Value >= cutoff)) _printed[id] = at;
            foreach (var (id, p) in f.PrintedOn.Where(e => e.Value.At >= cutoff)) _printedOn[id] = p;
            if (_declined.Count + _printed.Count + _printedOn.Count > 0)
                AppLog.Info("printer",
                    $"учёт листов официанта поднят с диска: снято кассиром {_declined.Count}, "
                    + $"ждут подтверждения {_printed.Count}, напечатаны частично {_printedOn.Count}");
        }
        catch (Exception ex)
        {
            // An unreadable file leaves the ledger empty rather than failing construction.
            AppLog.Warn("printer", "учёт листов официанта не прочитан: " + ex.Message);
        }
    }

    private void Save()
    {
        if (_path is null) return;
        try
        {
            TicketLedgerFile f;
            // Only the snapshot is taken under _gate; the file is written outside it.
            lock (_gate)
            {
                // Записи старше Retention не сохраняются
                var cutoff = Now() - Retention;
                f = new TicketLedgerFile
                {
                    Declined = _declined.Where(e => e.Value >= cutoff).ToDictionary(e => e.Key, e => e.Value),
                    Printed = _printed.Where(e => e.Value >= cutoff).ToDictionary(e => e.Key, e => e.Value),
                    PrintedOn = _printedOn.Where(e => e.Value.At >= cutoff).ToDictionary(e => e.Key, e => e.Value),
                };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            EldeVex.Core.Offline.SafeFile.WriteAllText(_path, JsonSerializer.Serialize(f, FileOptions));
        }
        catch (Exception ex)
        {
            AppLog.Warn("printer", "учёт листов официанта не сохранился: " + ex.Message);
        }
    }
}

/// <summary>Учёт листов на диске</summary>
public sealed class TicketLedgerFile
{
    public Dictionary<string, DateTimeOffset> Declined { get; set; } = new();
    public Dictionary<string, DateTimeOffset> Printed { get; set; } = new();
    public Dictionary<string, PrintedTicket> PrintedOn { get; set; } = new();
}

/// <summary>Чек, напечатанный лишь на части принтеров</summary>
public sealed class PrintedTicket
{
    public DateTimeOffset At { get; set; }
    public List<string> Printers { get; set; } = new();
}
