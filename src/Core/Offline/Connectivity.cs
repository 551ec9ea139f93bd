/*
 * Tracks whether the API server is actually reachable. It treats a server answer as proof of a
 * connection, not just a network adapter having an address. Failures reported from anywhere flip
 * the state to offline at once, and a single background loop then probes with a growing interval
 * until a probe succeeds. Any success, whether from a probe or reported from outside, flips the
 * state back to online and stops the loop. The volatile _online field changes immediately on the
 * calling thread. The bindable IsOnline, OfflineSince and LastFailure properties and the
 * BecameOnline/BecameOffline events follow later on the UI thread.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Services;

namespace EldeVex.Core.Offline;

/// <summary>
/// Честный ответ на вопрос «есть ли связь с сервером». Windows
/// <see cref="NetworkChange"/> смотрит только наличие адаптера с адресом:
/// роутер без интернета, умершее 4G, VPN без туннеля — всё это «онлайн». Здесь связь
/// определяется запросом к серверу.
/// </summary>
public sealed partial class Connectivity : ObservableObject, IDisposable
{
    /// <summary>
    /// Used both as the connect timeout and as the whole-request timeout, so one probe takes at
    /// most about five seconds.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MinProbeInterval = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan MaxProbeInterval = TimeSpan.FromSeconds(45);

    private readonly AppSettings _settings;
    private readonly HttpClient _http;
    private readonly Lock _gate = new();
    private CancellationTokenSource? _loop;
    /// <summary>
    /// Current retry delay. The loop doubles it after each wait; going online or a network event
    /// resets it to MinProbeInterval.
    /// </summary>
    private TimeSpan _interval = MinProbeInterval;
    /// <summary>
    /// A 0/1 flag set with Interlocked so that at most one probe runs at a time.
    /// </summary>
    private int _probing;
    private bool _started;
    /// <summary>
    /// Starts as online, so the app assumes a connection until a failure says otherwise. It is read
    /// from any thread without waiting for the UI-thread copy.
    /// </summary>
    private volatile bool _online = true;
    private long _apiAnswers;
    /// <summary>
    /// The ApiBaseUrl value that was current when ReportOrderOwnerKey was last called. It is
    /// compared on every read, so changing the server address resets the answer.
    /// </summary>
    private volatile string? _namesOrdersAt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOffline))]
    private bool _isOnline = true;

    [ObservableProperty] private DateTimeOffset? _offlineSince;
    [ObservableProperty] private string? _lastFailure;

    public Connectivity(AppSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        // Короткие таймауты на обоих концах — иначе на недостижимый хост проба висит до минуты.
        HttpMessageHandler h = handler ?? new SocketsHttpHandler
        {
            ConnectTimeout = ProbeTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All,
        };
        // The client timeout applies even when a handler is injected, although the handler's
        // ConnectTimeout is then not set.
        _http = new HttpClient(h) { Timeout = ProbeTimeout };
    }

    public bool IsOffline => !IsOnline;
    public bool IsOnlineNow => _online;

    /// <summary>Событие доставляется на UI-потоке.</summary>
    public event Action? BecameOnline;

    /// <summary>Событие доставляется на UI-потоке.</summary>
    public event Action? BecameOffline;

    /// <summary>Один раз на старте: подписка на смену сети и первая проба.</summary>
    public void Start()
    {
        // The gate makes Start idempotent: a second call returns before subscribing the static
        // events twice.
        using (_gate.EnterScope())
        {
            if (_started) return;
            _started = true;
        }
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        _ = ProbeAsync();
    }

    /// <summary>Запрос в API состоялся — значит, связь есть.</summary>
    public void ReportSuccess() => SetOnline(online: true, reason: null);

    /// <summary>Счётчик всех подтверждённых ответов API.</summary>
    public long ApiAnswers => Interlocked.Read(ref _apiAnswers);

    public void ReportApiAnswer() => Interlocked.Increment(ref _apiAnswers);

    /// <summary>Называет ли заказы текущий адрес сервера — тот, что отметил
    /// <see cref="ReportOrderOwnerKey"/>.</summary>
    public bool ServerNamesOrders
    {
        get
        {
            string? by = _namesOrdersAt;
            return by != null && string.Equals(by, _settings.ApiBaseUrl, StringComparison.Ordinal);
        }
    }

    public void ReportOrderOwnerKey() => _namesOrdersAt = _settings.ApiBaseUrl;

    /// <summary>Сбой: офлайн сразу. Восстановление только пробой.</summary>
    public void ReportFailure(string reason)
    {
        SetOnline(online: false, reason);
        EnsureLoop();
    }

    /// <summary><see cref="ProbeAsync"/> проверяет доступность хоста сервера:
    /// любой HTTP-ответ ниже 500 — сервер жив (даже 4xx — он ответил), 5xx и таймаут — нет.</summary>
    public async Task<bool> ProbeAsync(CancellationToken ct = default)
    {
        // If a probe is already running, the caller gets the last known state instead of starting
        // a second request.
        if (Interlocked.Exchange(ref _probing, 1) == 1) return _online;
        try
        {
            Uri? baseUri = _settings.BaseUri;
            if (baseUri is null)
            {
                SetOnline(online: false, reason: "адрес сервера не задан");
                return false;
            }
            // Query and fragment are dropped and the path keeps any base path. For example, a base
            // ending in "/api/" with a query becomes ".../api/health/".
            string liveUrl = baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/health/";
            using HttpResponseMessage response = await _http.GetAsync(liveUrl,
                HttpCompletionOption.ResponseHeadersRead, ct);
            // A 4xx counts as alive because the server answered. Only 5xx is treated as a failure.
            if ((int)response.StatusCode >= 500)
            {
                ReportFailure($"сервер отвечает {(int)response.StatusCode}");
                return false;
            }
            ReportSuccess();
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller's token, which is how the loop stops, is rethrown. A
            // timeout from HttpClient is not caused by that token, so it falls through to the
            // general handler below.
            throw;
        }
        catch (Exception ex)
        {
            ReportFailure(Describe(ex));
            return false;
        }
        finally
        {
            // Cleared in finally so that an exception cannot leave probing blocked forever.
            Volatile.Write(ref _probing, 0);
        }
    }

    public void Dispose()
    {
        // NetworkChange events are static, so without unsubscribing they would keep this instance
        // alive and keep calling it.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        using (_gate.EnterScope())
        {
            _loop?.Cancel();
            _loop = null;
        }
        _http.Dispose();
    }

    private void SetOnline(bool online, string? reason)
    {
        // The change is computed before the write so that the UI is posted only on a real
        // transition or when there is a reason to show.
        bool changed = _online != online;
        _online = online;
        if (online)
        {
            using (_gate.EnterScope())
            {
                // Any success stops the retry loop and resets the backoff, so the next outage
                // starts again from six seconds.
                _interval = MinProbeInterval;
                _loop?.Cancel();
                _loop = null;
            }
        }
        // A repeated success with no reason posts nothing. A repeated failure still posts, so that
        // LastFailure shows the newest reason.
        if (!changed && reason is null) return;

        UiThread.Post(() =>
        {
            if (reason != null) LastFailure = reason;
            // Rechecked on the UI thread because several posts may be queued. Only the first post
            // of a transition raises events.
            if (IsOnline == online) return;
            IsOnline = online;
            OfflineSince = online ? null : DateTimeOffset.Now;
            if (online)
            {
                AppLog.Info("net", "связь с сервером восстановлена");
                BecameOnline?.Invoke();
            }
            else
            {
                AppLog.Warn("net", "связь потеряна: " + reason);
                BecameOffline?.Invoke();
            }
        });
    }

    private void EnsureLoop()
    {
        using (_gate.EnterScope())
        {
            // Only one loop at a time. Failures reported while it runs, including those from its
            // own probes, do not start another.
            if (_loop != null) return;
            _loop = new CancellationTokenSource();
            _ = RunLoopAsync(_loop.Token);
        }
    }

    /// <summary>Пробы, пока связи нет; интервал удваивается до <see cref="MaxProbeInterval"/>.</summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !_online)
            {
                TimeSpan delay;
                using (_gate.EnterScope())
                {
                    delay = _interval;
                    // For example, the delays go 6, 12, 24, then 45 (48 capped), then 45 from then
                    // on.
                    _interval = TimeSpan.FromTicks(Math.Min(_interval.Ticks * 2, MaxProbeInterval.Ticks));
                }
                await Task.Delay(delay, ct);
                // The loop also ends without probing when _online turns true during the wait,
                // through the while condition on the next pass.
                if (ct.IsCancellationRequested) return;
                await ProbeAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            using (_gate.EnterScope())
            {
                // Clears the field only if it still belongs to this loop. A newer loop started
                // after a cancel keeps its reference.
                if (_loop?.Token == ct) _loop = null;
            }
        }
    }

    private void OnNetworkChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Losing the network is trusted at once, but regaining it is only trusted after a probe.
        if (e.IsAvailable) KickProbe();
        else ReportFailure("сеть недоступна");
    }

    private void OnAddressChanged(object? sender, EventArgs e) => KickProbe();

    /// <summary>Событие о новом адресе: не доверяем только тому, что адрес есть, — пробуем
    /// сразу, не дожидаясь истечения текущего интервала.</summary>
    private void KickProbe()
    {
        using (_gate.EnterScope())
        {
            _interval = MinProbeInterval;
        }
        _ = ProbeAsync();
    }

    /// <summary>
    /// Turns a failure into the short text shown as LastFailure. Known HttpRequestError categories
    /// get fixed messages, and an Unknown category falls through to the exception's own message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        HttpRequestException { HttpRequestError: not HttpRequestError.Unknown } http => http.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => "сервер не найден (DNS)",
            HttpRequestError.ConnectionError => "нет соединения с сервером",
            HttpRequestError.SecureConnectionError => "ошибка защищённого соединения",
            _ => http.Message,
        },
        TaskCanceledException or TimeoutException => "сервер не отвечает",
        _ => ex.Message,
    };
}
