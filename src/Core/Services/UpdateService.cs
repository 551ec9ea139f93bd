/*
 * Keeps an installed app up to date through Velopack. A one-shot timer runs a background check 40
 * seconds after start, and each completed check re-arms it: 4 hours after success, or 20 minutes
 * after an offline skip, a cancellation or a failure. A check that finds a newer full release
 * downloads it with progress and moves to Ready. Installing only happens when RestartAndApply or
 * ApplyOnExit hands the downloaded asset to Velopack to apply after the process exits. State
 * changes reach bindings through Publish on the UI thread, and a zero-wait semaphore drops any
 * check that overlaps a running one.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Offline;
using Velopack;

namespace EldeVex.Core.Services;

/// <summary>
/// 04.05.2026: автообновление Velopack. И пока кассир работает, и перед выходом.
/// Проверка по расписанию в фоне; установка скачанной версии — только перезапуском.
/// </summary>
public sealed partial class UpdateService : ObservableObject, IDisposable
{
    public const string DefaultFeedUrl = "https://updates.example/static/cashier-win/";

    /// <summary>
    /// The timer never repeats on its own: CheckAsync's finally re-arms it with one of the two
    /// intervals below.
    /// </summary>
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(40);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Stays null if construction threw; every public method checks for that before touching it.
    /// </summary>
    private readonly UpdateManager _manager;
    private readonly Connectivity _net;
    private readonly Timer _timer;
    /// <summary>
    /// Taken with a zero timeout, so it never queues: a second caller gives up at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Action _onBecameOnline;

    /// <summary>
    /// Asset ready to apply, taken from a pending restart or set after a finished download; a later
    /// check compares against it to avoid downloading the same version twice.
    /// </summary>
    private VelopackAsset _downloaded;
    private CancellationTokenSource _download;
    /// <summary>
    /// Set only after Velopack accepted the apply request, so RestartAndApply followed by
    /// ApplyOnExit during shutdown does not schedule it twice.
    /// </summary>
    private bool _applyScheduled;
    private bool _disposed;

    /// <summary>
    /// Changing State also raises change notifications for IsBusy and IsReady.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsReady))]
    private UpdateState _state;

    [ObservableProperty] private string _availableVersion;
    [ObservableProperty] private int _progress;
    [ObservableProperty] private string _error;
    [ObservableProperty] private DateTimeOffset? _lastCheckedAt;

    public UpdateService(AppSettings settings, Connectivity net)
    {
        _net = net;
        FeedUrl = string.IsNullOrWhiteSpace(settings.UpdateFeedUrl)
            ? DefaultFeedUrl
            : settings.UpdateFeedUrl.Trim();

        // A failure here leaves _manager null, so IsSupported is false and the service falls into
        // the Unsupported branch below.
        try
        {
            _manager = new UpdateManager(FeedUrl);
        }
        catch (Exception ex)
        {
            AppLog.Warn("update", $"менеджер обновлений не поднялся: {ex.Message}");
        }

        CurrentVersion = _manager?.CurrentVersion?.ToString() ?? ReadAssemblyVersion();

        if (_manager is { IsInstalled: true })
        {
            var pending = TryReadPending(_manager);
            if (pending != null)
            {
                // Скачали прошлым запуском: подбираем, не дожидаясь новой проверки.
                _downloaded = pending;
                // Backing fields are written directly, so no change notifications or UI posts
                // happen during construction.
                _availableVersion = pending.Version.ToString();
                _progress = 100;
                _state = UpdateState.Ready;
                AppLog.Info("update", $"версия {CurrentVersion} · ждёт установки {_availableVersion}");
            }
            else
            {
                _state = UpdateState.Idle;
                AppLog.Info("update", $"версия {CurrentVersion} · фид {FeedUrl}");
            }

            // Created only for installed runs; portable runs have no timer, and _timer?.Change is
            // a no-op for them.
            _timer = new Timer(_ => _ = CheckAsync(manual: false), null, FirstCheckDelay, Timeout.InfiniteTimeSpan);
        }
        else
        {
            _state = UpdateState.Unsupported;
            AppLog.Info("update", $"версия {CurrentVersion} · портативный запуск, автообновление выключено");
        }

        // Ignores Ready, UpToDate, Unsupported and busy states, so regaining the connection
        // neither repeats a download nor starts a second check.
        _onBecameOnline = () =>
        {
            // На связи вернулись — добираем обновление, упущенное из-за офлайна.
            if (State is UpdateState.Idle or UpdateState.Failed)
                _ = CheckAsync(manual: false);
        };
        // The delegate is kept in a field so Dispose can unsubscribe the same instance.
        _net.BecameOnline += _onBecameOnline;
    }

    public string FeedUrl { get; }
    public string CurrentVersion { get; }

    /// <summary>False при портативном запуске: обновлять некуда, обращения к фиду не будет.</summary>
    public bool IsSupported => _manager is { IsInstalled: true };

    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading;
    public bool IsReady => State == UpdateState.Ready;

    /// <summary>Выход из приложения с сохранением смены — задаёт окно.</summary>
    public Action RequestShutdown { get; set; }

    /// <summary>Можно ли сейчас перезапускаться для установки: false, если в очереди печати остались листы.</summary>
    public Func<bool> MayShutdown { get; set; }

    public async Task CheckAsync(bool manual)
    {
        if (_manager is null || !IsSupported || _disposed)
            return;
        // A skipped call leaves the timer alone; the check already running re-arms it in its
        // finally.
        if (!await _gate.WaitAsync(0))
            return;

        var next = CheckInterval;
        try
        {
            // Manual checks go ahead even when offline; automatic ones wait the shorter retry
            // interval.
            if (!manual && !_net.IsOnlineNow)
            {
                next = RetryInterval;
                return;
            }

            // Скачанное уже лежит — пере-проверять смысла нет, ждём перезапуска.
            if (State == UpdateState.Ready && !manual)
                return;

            Publish(UpdateState.Checking);
            // A null result means the feed has nothing newer than the running version.
            var update = await _manager.CheckForUpdatesAsync();

            if (update == null)
            {
                AppLog.Info("update", $"обновлений нет, версия {CurrentVersion} актуальна");
                // NoVersion clears AvailableVersion, whereas leaving the argument out would keep
                // the previous value.
                Publish(UpdateState.UpToDate, available: NoVersion);
                return;
            }

            var target = update.TargetFullRelease;
            var version = target.Version.ToString();

            // A manual recheck that finds the already downloaded version goes straight back to
            // Ready without downloading again.
            if (_downloaded is not null && _downloaded.Version.Equals(target.Version))
            {
                Publish(UpdateState.Ready, available: version);
                return;
            }

            // Size is divided by 1024 as an integer and then by 1024.0: 52428800 bytes gives
            // 51200, then 50, printed as "50".
            AppLog.Info("update", $"найдено обновление {version} ({target.Size / 1024 / 1024.0:0.#} МБ, дельт: {update.DeltasToTarget.Length})");
            Publish(UpdateState.Downloading, progress: 0, available: version);

            // Only the latest token source is kept; Dispose cancels it to stop a download in
            // progress.
            _download?.Dispose();
            _download = new CancellationTokenSource();
            var ct = _download.Token;

            // Velopack reports percent from a background context, so each value is posted to the
            // UI thread.
            await _manager.DownloadUpdatesAsync(update, percent =>
                UiThread.Post(() => Progress = percent), ct);

            _downloaded = target;
            AppLog.Info("update", $"обновление {version} загружено — установится при перезапуске кассы");
            Publish(UpdateState.Ready, available: version, progress: 100);
        }
        catch (OperationCanceledException)
        {
            next = RetryInterval;
        }
        catch (Exception ex)
        {
            next = RetryInterval;
            var msg = Describe(ex);
            AppLog.Warn("update", $"проверка обновлений не удалась: {msg}");
            Publish(UpdateState.Failed, error: msg);
        }
        finally
        {
            // Also runs for the early returns inside the try (offline skip, already Ready), so the
            // timestamp records every attempt that got the gate.
            UiThread.Post(() => LastCheckedAt = DateTimeOffset.Now);
            _gate.Release();
            // After Dispose the timer is already disposed, so it is not re-armed.
            if (!_disposed)
                _timer?.Change(next, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Перезапустить кассу прямо сейчас — Velopack подменит файлы и запустит её заново.</summary>
    public void RestartAndApply()
    {
        // With MayShutdown left null the check below does not block the restart; only an explicit
        // false holds it.
        if (_manager is null || _downloaded is null || _applyScheduled)
            return;

        // Перезапуск рвёт процесс вместе с печатью.
        if (MayShutdown?.Invoke() == false)
        {
            AppLog.Info("update", "перезапуск для установки придержан: в очереди печати остались листы");
            return;
        }

        try
        {
            AppLog.Info("update", $"перезапуск для установки {_downloaded.Version}");
            // Flushed first because the process is about to exit.
            AppLog.Flush();
            _manager.WaitExitThenApplyUpdates(_downloaded, silent: true, restart: true);
            // Set after the call succeeds; if it throws the flag stays false and a later attempt
            // can retry.
            _applyScheduled = true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("update", $"не удалось запустить установку: {ex.Message}");
            Publish(UpdateState.Failed, error: Describe(ex));
            return;
        }

        // Velopack waits for this process to exit, so nothing installs until the window actually
        // shuts down.
        RequestShutdown?.Invoke();
    }

    /// <summary>
    /// Скачанное обновление ставится при выходе — кассир его ждать не попросит.
    /// Velopack сам дождётся, пока процесс отпустит файлы.
    /// </summary>
    public void ApplyOnExit()
    {
        // MayShutdown is not consulted here and no restart is requested, since the app is already
        // leaving.
        if (_manager is null || _downloaded is null || _applyScheduled)
            return;

        try
        {
            AppLog.Info("update", $"установка {_downloaded.Version} при выходе");
            _manager.WaitExitThenApplyUpdates(_downloaded, silent: true, restart: false);
            _applyScheduled = true;
        }
        catch (Exception ex)
        {
            // Only logged: the app is exiting, so no state is published.
            AppLog.Warn("update", $"установка при выходе не запустилась: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // Safe to call more than once; only the first call tears down.
        if (_disposed) return;
        _disposed = true;
        _net.BecameOnline -= _onBecameOnline;
        _timer?.Dispose();
        _download?.Cancel();
        _download?.Dispose();
    }

    /// <summary>
    /// Error is always overwritten, so a call without it clears an old message; State is set last
    /// so listeners see the version and progress already updated.
    /// </summary>
    private void Publish(UpdateState state, string error = null, Optional<string> available = default, int? progress = null)
        => UiThread.Post(() =>
        {
            Error = error;
            if (available.HasValue) AvailableVersion = available.Value;
            if (progress.HasValue) Progress = progress.Value;
            State = state;
        });

    private static VelopackAsset TryReadPending(UpdateManager manager)
    {
        // A failed read is treated as nothing pending, and the service starts Idle.
        try { return manager.UpdatePendingRestart; }
        catch (Exception ex)
        {
            AppLog.Warn("update", $"не прочитали отложенное обновление: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The first matching arm wins, so the 404 case must stay above the general
    /// HttpRequestException arm.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound } => "фид обновлений не найден (404)",
        HttpRequestException hre => $"сервер обновлений недоступен: {hre.Message}",
        TaskCanceledException or TimeoutException => "сервер обновлений не отвечает",
        Velopack.Exceptions.ChecksumFailedException => "пакет повреждён при загрузке — попробуем ещё раз",
        Velopack.Exceptions.AcquireLockFailedException => "обновление уже идёт в другом процессе",
        _ => ex.Message,
    };

    private static string ReadAssemblyVersion()
    {
        var asm = typeof(UpdateService).Assembly;
        var informational = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Хвост с хешем коммита (+abc123) в интерфейсе кассиру не нужен.
            var plus = informational.IndexOf('+');
            // "1.4.2+abc123" gives "1.4.2"; a string starting with '+' is returned whole because
            // plus must be greater than 0.
            return plus > 0 ? informational[..plus] : informational;
        }

        return asm.GetName().Version?.ToString(3) ?? "—";
    }

    // Значение с признаком «задано»: отличает «не менять версию» от «сбросить версию».
    private readonly record struct Optional<T>(T Value, bool HasValue)
    {
        /// <summary>
        /// Passing a plain string marks it as given, while default leaves HasValue false, meaning
        /// "leave unchanged".
        /// </summary>
        public static implicit operator Optional<T>(T value) => new(value, true);
    }

    /// <summary>
    /// Given but null, so Publish resets AvailableVersion to null.
    /// </summary>
    private static readonly Optional<string> NoVersion = new(null, HasValue: true);
}
