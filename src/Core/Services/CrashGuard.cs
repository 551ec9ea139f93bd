using System.Diagnostics;
using Avalonia.Threading;

namespace EldeVex.Core.Services;

/// <summary>
/// Страховка от необработанных исключений: пишет причину в лог, сбрасывает состояние
/// на диск и поднимает кассу заново, если она уже проработала достаточно долго.
///
/// Исключения домена приложения обрабатываются через <see cref="Fatal"/>.
/// Ненаблюдённые исключения задач пишутся в лог и помечаются наблюдёнными.
/// </summary>
public static class CrashGuard
{
    /// <summary>
    /// Аргумент, которым гард перезапускает процесс; по нему выставляется
    /// <see cref="StartedAfterCrash"/>.
    /// </summary>
    public const string RestartArgument = "--after-crash";

    /// <summary>
    /// Сколько времени до сбоя считается «хорошим» запуском. Всё, что рухнуло раньше, —
    /// ошибка старта: тогда перезапуск создал бы петлю.
    /// </summary>
    private static readonly TimeSpan MinUptimeForRestart = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Uptime counts from this class's initialization, not from process start.
    /// </summary>
    private static readonly Stopwatch Uptime = Stopwatch.StartNew();

    /// <summary>Ровно одна обработка: исключения каскадом тянут друг друга, первое приговаривает.</summary>
    private static int _fatalHandled;

    /// <summary>
    /// Колбэк сброса состояния на диск — заполняется приложением. Вызывается в <see cref="Fatal"/>
    /// перед перезапуском, чтобы несохранённые данные попали на диск.
    /// </summary>
    public static Action? FlushState { get; set; } = null;

    public static bool StartedAfterCrash { get; private set; }

    public static void Install(string[] args)
    {
        // Only an exact match of the flag counts.
        StartedAfterCrash = Array.IndexOf(args, RestartArgument) >= 0;

        // A thrown non-Exception object is wrapped so Fatal always gets an Exception. A null
        // object becomes "unknown".
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Fatal("domain", e.ExceptionObject as Exception
                ?? new Exception(e.ExceptionObject?.ToString() ?? "unknown"));
        // Task failures are only logged. They never reach Fatal, so there is no flush or restart.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("task", $"необработанное исключение в задаче: {Describe(e.Exception)}");
            e.SetObserved();
        };
    }

    /// <summary>
    /// Ловит необработанные исключения на UI-потоке Avalonia: пишет их в лог и помечает
    /// обработанными.
    /// </summary>
    public static void InstallDispatcherHook()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            AppLog.Error("ui", $"необработанное исключение на UI-потоке: {Describe(e.Exception)}");
            // Handled keeps the UI thread running. UI exceptions skip Fatal, so there is no flush
            // and no restart.
            e.Handled = true;
        };
    }

    /// <summary>
    /// Записывает исключение, пытается перезапустить процесс и возвращает false — тогда
    /// вызывающий код продолжает штатное аварийное завершение. Возвращает true только когда
    /// замена запущена и исходный процесс надо гасить самому (<c>Environment.Exit</c>).
    /// </summary>
    /// <remarks>
    /// Состояние сбрасывается на диск всегда; перезапуск — только если процесс проработал
    /// не меньше <see cref="MinUptimeForRestart"/>.
    /// </remarks>
    public static bool Fatal(string source, Exception exception)
    {
        // The first caller wins. Later calls, including ones cascading from the flush below,
        // return false at once without logging.
        if (Interlocked.Exchange(ref _fatalHandled, 1) == 1) return false;

        // Guarded on its own so a broken log still lets the flush and restart run.
        try { AppLog.Error("crash", $"[{source}] {Describe(exception)}"); }
        catch (Exception) { /* лог мог сломаться вместе со всем остальным */ }

        try { FlushState?.Invoke(); }
        catch (Exception ex) { AppLog.Error("crash", $"не удалось сбросить состояние на диск: {ex.Message}"); }

        // Example: a crash at 45 s gets no restart, and one at 61 s tries a restart. This prevents
        // a restart loop on startup failures.
        var stable = Uptime.Elapsed >= MinUptimeForRestart;
        AppLog.Error("crash", stable ? "перезапуск кассы" : "сбой на старте — без перезапуска");
        AppLog.Flush();

        return stable && TryRestart();
    }

    private static bool TryRestart()
    {
        try
        {
            // Новый экземпляр того же исполняемого файла с аргументом перезапуска.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;

            // The flag is passed as a separate argument so the new instance sets
            // StartedAfterCrash.
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty,
                ArgumentList = { RestartArgument },
            });
            // True only means the process was started, not that it came up.
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("crash", $"перезапуск не удался: {ex.Message}");
            AppLog.Flush();
            return false;
        }
    }

    private static string Describe(Exception exception)
    {
        // Ограничиваем длину записи в логе.
        var text = exception.ToString();
        // Example: a 12,000-character trace is logged as its first 8,000 characters plus " …".
        return text.Length <= 8000 ? text : text[..8000] + " …";
    }
}
