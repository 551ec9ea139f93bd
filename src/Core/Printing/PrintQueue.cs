using System.Text.Json;
using EldeVex.Core.Offline;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

/// <summary>
/// Очередь печати. У каждого принтера своя очередь: задания по событиям заказа уходят
/// по одному, в порядке подачи, а не ушедшее повторяется с паузой, пока принтер не
/// ответит или кассир его не снимет. Разовые задания (пречек по кнопке, тест) делают
/// одну попытку и сразу говорят итог.
/// </summary>
public sealed class PrintQueue
{
    /// <summary>Паузы между повторами: принтер после выключения оживает за секунды или минуты.</summary>
    private static readonly TimeSpan[] RetryDelays =
        [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(24), TimeSpan.FromSeconds(30)];

    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(300);

    private static readonly JsonSerializerOptions FileOptions =
        AppJsonContext.CreateOptions(true, System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Line> _lines = new(StringComparer.Ordinal);
    private readonly HashSet<Job> _oneShots = [];
    private long _lastId;

    private readonly Lock _saveGate = new();
    private readonly DelayedSave _save;
    private volatile string? _unfinishedPath;

    public PrintQueue() => _save = new DelayedSave(SaveDelay, SaveUnfinished);

    public PrintQueueState State { get; private set; } = PrintQueueState.Idle;

    /// <summary>Очередь изменилась. Приходит с потоков очереди, не с UI.</summary>
    public event Action<PrintQueueState>? StateChanged;

    /// <summary>
    /// Подать задание. <paramref name="render"/> строит байты под профиль в момент
    /// отправки; <paramref name="claimed"/> вызывается, когда лист напечатан;
    /// <paramref name="key"/> — заказ или операция, к которой относится задание;
    /// <paramref name="own"/> — задание этой кассы: не напечатанное до выхода
    /// попадёт в список для следующего запуска.
    /// </summary>
    public PrintTicket Submit(PrinterProfile profile, string title, PrintPolicy policy,
                              Func<PrinterProfile, byte[]> render, string? key = null,
                              Action? claimed = null, bool own = false)
    {
        var job = new Job(new PrintTicket(Interlocked.Increment(ref _lastId), title),
                          profile, policy, render, key, claimed, own && policy == PrintPolicy.Auto);
        if (policy == PrintPolicy.Auto)
        {
            Line? start = null;
            lock (_gate)
            {
                if (!_lines.TryGetValue(profile.Id, out var line))
                    _lines[profile.Id] = line = new Line();
                line.Jobs.Add(job);
                if (!line.Running) start = line;
                if (start is not null) line.Running = true;
            }
            if (start is not null) _ = Task.Run(() => RunLineAsync(start));
            if (job.Own) ScheduleSave();
        }
        else
        {
            lock (_gate) _oneShots.Add(job);
            _ = Task.Run(() => RunOnceAsync(job));
        }
        Publish();
        return job.Ticket;
    }

    /// <summary>
    /// Повторить сейчас всё, что ждёт у принтеров, с профилями из <paramref name="refresh"/>:
    /// адрес могли поправить в настройках, пока задание ждало.
    /// </summary>
    public void RetryNow(Func<PrinterProfile, PrinterProfile> refresh)
    {
        var woken = 0;
        lock (_gate)
        {
            foreach (var line in _lines.Values)
            {
                foreach (var job in line.Jobs.Where(j => !j.InFlight))
                    job.Profile = refresh(job.Profile);
                if (line.Jobs.Count == 0) continue;
                line.Failures = 0;
                line.Nudged = true;
                line.Wake.TrySetResult();
                woken++;
            }
        }
        if (woken > 0) AppLog.Info("printer", $"повтор печати по просьбе кассира: принтеров {woken}");
    }

    /// <summary>
    /// Снять задания у принтеров, которые не отвечают. Лист, который как раз
    /// отправляется, снимается, если и эта попытка не удастся.
    /// </summary>
    public void DropStuck()
    {
        var dropped = new List<Job>();
        lock (_gate)
        {
            foreach (var line in _lines.Values.Where(l => l.Failures > 0))
            {
                foreach (var job in line.Jobs.ToList())
                {
                    if (job.InFlight)
                    {
                        job.DropOnFailure = true;
                        continue;
                    }
                    line.Jobs.Remove(job);
                    dropped.Add(job);
                }
                line.Wake.TrySetResult();
            }
        }
        if (dropped.Count == 0) return;
        AppLog.Warn("printer", "кассир снял печать: " + string.Join("; ", dropped.Select(j => j.Ticket.Title)));
        Publish();
        foreach (var job in dropped)
            job.Ticket.Complete(PrintOutcome.Abandoned("Печать снята кассиром"));
        if (dropped.Any(j => j.Own)) ScheduleSave();
    }

    /// <summary>
    /// Листы, не напечатанные прошлым запуском. Файл читается и удаляется: до того, как
    /// очередь начнёт писать в него заново.
    /// </summary>
    public static UnfinishedPrintsFile? TakeUnfinished(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var file = JsonSerializer.Deserialize<UnfinishedPrintsFile>(File.ReadAllText(path), FileOptions);
            File.Delete(path);
            return file;
        }
        catch (Exception ex)
        {
            AppLog.Warn("printer", "список не напечатанного не прочитан: " + ex.Message);
            return null;
        }
    }

    /// <summary>С этого момента не напечатанные листы кассы записываются в файл.</summary>
    public void RememberUnfinishedIn(string path)
    {
        _unfinishedPath = path;
        ScheduleSave();
    }

    /// <summary>Записать список не напечатанного сейчас, на вызывающем потоке. На выходе.</summary>
    public void FlushUnfinished() => _save.Flush();

    // ------------------------------------------------------------- отправка

    private async Task RunLineAsync(Line line)
    {
        while (true)
        {
            Job job;
            lock (_gate)
            {
                if (line.Jobs.Count == 0)
                {
                    line.Running = false;
                    line.Failures = 0;
                    line.Error = null;
                    break;
                }
                job = line.Jobs[0];
                job.InFlight = true;
            }

            var error = await AttemptAsync(job).ConfigureAwait(false);
            Task wait = Task.CompletedTask;
            var finished = false;
            lock (_gate)
            {
                job.InFlight = false;
                if (error is null || error.Final || job.DropOnFailure)
                {
                    line.Jobs.Remove(job);
                    finished = true;
                    if (error is null)
                    {
                        line.Failures = 0;
                        line.Error = null;
                        line.Nudged = false;
                    }
                }
                else
                {
                    var delay = RetryDelays[Math.Min(line.Failures, RetryDelays.Length - 1)];
                    line.Failures++;
                    line.Error = error.Message;
                    line.Printer = job.Profile.Name.Length > 0 ? job.Profile.Name : job.Profile.AddressLabel;
                    line.Wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Кассир нажал «Повторить», пока шла эта попытка, — без паузы.
                    wait = line.Nudged ? Task.CompletedTask : Task.WhenAny(Task.Delay(delay), line.Wake.Task);
                    line.Nudged = false;
                }
            }

            // Состояние — раньше итога: дождавшийся итога видит очередь уже без задания.
            Publish();
            if (finished)
            {
                Finish(job, error is null ? PrintOutcome.Printed
                    : job.DropOnFailure ? PrintOutcome.Abandoned("Печать снята кассиром")
                    : PrintOutcome.Failed(error.Message));
            }
            else
            {
                AppLog.Warn("printer", $"«{job.Ticket.Title}» не напечатан ({job.Key ?? "—"}): {error!.Message} — повторим");
            }
            await wait.ConfigureAwait(false);
        }
        Publish();
    }

    private async Task RunOnceAsync(Job job)
    {
        var error = await AttemptAsync(job).ConfigureAwait(false);
        lock (_gate)
        {
            _oneShots.Remove(job);
            // Разовый лист прошёл — принтер ожил: его очередь не ждёт конца паузы.
            if (error is null && _lines.TryGetValue(job.Profile.Id, out var line) && line.Failures > 0)
                line.Wake.TrySetResult();
        }
        Publish();
        Finish(job, error is null ? PrintOutcome.Printed : PrintOutcome.Failed(error.Message));
    }

    /// <summary>Одна попытка. null — напечатано.</summary>
    private static async Task<Failure?> AttemptAsync(Job job)
    {
        var profile = job.Profile;
        // Байты строятся заново, только если профиль сменился: повтор тех же байтов
        // BlockingSends узнаёт и не печатает дважды.
        if (job.Data is null || !ReferenceEquals(job.RenderedFor, profile))
        {
            try
            {
                job.Data = job.Render(profile);
                job.RenderedFor = profile;
            }
            catch (Exception ex)
            {
                AppLog.Warn("printer", $"«{job.Ticket.Title}» не собран: {ex}");
                return new Failure("Не удалось подготовить лист к печати: " + ex.Message, Final: true);
            }
        }

        try
        {
            await PrinterLink.SendAsync(job.Data, profile).ConfigureAwait(false);
            return null;
        }
        catch (PrintException ex)
        {
            return new Failure(ex.Message, Final: job.Policy != PrintPolicy.Auto);
        }
        catch (Exception ex)
        {
            return new Failure($"Принтер «{profile.Name}»: {ex.Message}", Final: job.Policy != PrintPolicy.Auto);
        }
    }

    private void Finish(Job job, PrintOutcome outcome)
    {
        if (outcome.Ok && job.Claimed is { } claimed)
        {
            try { claimed(); }
            catch (Exception ex) { AppLog.Warn("printer", "отметка напечатанного не удалась: " + ex.Message); }
        }
        if (!outcome.Ok && !outcome.Dropped)
            AppLog.Warn("printer", $"«{job.Ticket.Title}» не напечатан: {outcome.Message}");
        job.Ticket.Complete(outcome);
        if (job.Own) ScheduleSave();
    }

    private void Publish()
    {
        PrintQueueState state;
        lock (_gate)
        {
            var waiting = _lines.Values.Where(l => l.Failures > 0 && l.Jobs.Count > 0).ToList();
            state = new PrintQueueState(
                _lines.Values.Sum(l => l.Jobs.Count) + _oneShots.Count,
                waiting.Sum(l => l.Jobs.Count),
                waiting.Count == 0 ? 0 : waiting.Max(l => l.Failures),
                waiting.Select(l => l.Error).FirstOrDefault(e => e is not null),
                waiting.Select(l => l.Printer).OfType<string>().Distinct().ToList());
            if (StateEquals(state, State)) return;
            State = state;
        }
        StateChanged?.Invoke(state);
    }

    private static bool StateEquals(PrintQueueState a, PrintQueueState b) =>
        a.Pending == b.Pending && a.Waiting == b.Waiting && a.Failures == b.Failures
        && a.Error == b.Error && a.Printers.SequenceEqual(b.Printers);

    // ------------------------------------------------------------- не напечатанное

    private void ScheduleSave()
    {
        if (_unfinishedPath is not null) _save.Schedule();
    }

    private void SaveUnfinished()
    {
        lock (_saveGate)
        {
            if (_unfinishedPath is not { } path) return;
            List<string> titles;
            lock (_gate)
                titles = [.. _lines.Values.SelectMany(l => l.Jobs).Where(j => j.Own).OrderBy(j => j.Ticket.Id).Select(j => j.Ticket.Title)];
            try
            {
                if (titles.Count == 0)
                {
                    File.Delete(path);
                    return;
                }
                var file = new UnfinishedPrintsFile { At = DateTimeOffset.Now, Titles = titles };
                SafeFile.WriteAllText(path, JsonSerializer.Serialize(file, FileOptions));
            }
            catch (Exception ex)
            {
                AppLog.Warn("printer", "список не напечатанного не сохранился: " + ex.Message);
            }
        }
    }

    private sealed record Failure(string Message, bool Final);

    /// <summary>Очередь одного принтера.</summary>
    private sealed class Line
    {
        public List<Job> Jobs { get; } = [];
        public bool Running { get; set; }
        /// <summary>Неудачных попыток подряд; 0 — принтер отвечает.</summary>
        public int Failures { get; set; }
        public string? Error { get; set; }
        public string? Printer { get; set; }
        /// <summary>«Повторить» нажато посреди попытки: следующая — без паузы.</summary>
        public bool Nudged { get; set; }
        /// <summary>Будит очередь посреди паузы: повтор по кнопке, снятие, ожившее соединение.</summary>
        public TaskCompletionSource Wake { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Job(PrintTicket ticket, PrinterProfile profile, PrintPolicy policy,
                             Func<PrinterProfile, byte[]> render, string? key, Action? claimed, bool own)
    {
        public PrintTicket Ticket { get; } = ticket;
        public PrinterProfile Profile { get; set; } = profile;
        public PrintPolicy Policy { get; } = policy;
        public Func<PrinterProfile, byte[]> Render { get; } = render;
        public string? Key { get; } = key;
        public Action? Claimed { get; } = claimed;
        public bool Own { get; } = own;
        public bool InFlight { get; set; }
        public bool DropOnFailure { get; set; }
        public byte[]? Data { get; set; }
        public PrinterProfile? RenderedFor { get; set; }
    }
}
