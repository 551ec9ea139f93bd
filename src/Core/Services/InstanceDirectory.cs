using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Offline;

namespace EldeVex.Core.Services;

/// <summary>
/// Список серверов по странам и выбранный адрес сервера на этом устройстве.
/// </summary>
/// <remarks>
/// Список запрашивается с главного сервера и только до пейринга.
/// </remarks>
public sealed class InstanceDirectory : ObservableObject
{
    // Список стран — крошечный ответ; 6 секунд хватает, чтобы кассир не ждал долго
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(6);

    // Ответ ограничен по размеру: огромный ответ иначе копился бы в памяти целиком
    private const int MaxResponseBytes = 64 * 1024;
    private readonly AppSettings _settings;
    private readonly AuthStore _auth;
    private readonly string _mainApiUrl;
    private readonly HttpClient _http;
    private readonly Func<string> _region;
    private readonly bool _allowInsecureLocal;
    private readonly IReadOnlyList<ServerInstance> _builtIn;
    private IReadOnlyList<ServerInstance> _instances;
    private Task? _refresh;

    public InstanceDirectory(
        AppSettings settings,
        AuthStore auth,
        string mainApiUrl,
        HttpMessageHandler? handler = null,
        Func<string>? region = null,
        bool? allowInsecureLocal = null)
    {
        _settings = settings;
        _auth = auth;
        // Trimming and removing the trailing slash keeps "/api/public/instances" from getting a
        // double slash and keeps address comparisons consistent.
        _mainApiUrl = mainApiUrl.Trim().TrimEnd('/');
        _builtIn = ServerInstances.BuiltInFor(_mainApiUrl);
        _region = region ?? ServerInstances.DeviceRegion;
        _allowInsecureLocal = allowInsecureLocal ?? ServerInstances.InsecureLocalAllowed;
        handler ??= new SocketsHttpHandler
        {
            ConnectTimeout = FetchTimeout,
            AutomaticDecompression = DecompressionMethods.All,
        };
        // A longer body makes the read throw. It is treated like any failed fetch, and the current
        // list stays.
        _http = new HttpClient(handler) { Timeout = FetchTimeout, MaxResponseContentBufferSize = MaxResponseBytes };
        // Three parts, for example 1.2.3. "1.0.0" is used when the assembly has no version.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("EldeVex", version));

        // Запомненный список годен только для того главного сервера, с которого его получили
        IReadOnlyList<ServerInstance> remembered = ServerInstances.SameAddress(settings.KnownInstancesSource, _mainApiUrl)
            ? ServerInstances.Validate(
                settings.KnownInstances.Select(i => (i.Code, i.Name, i.ApiUrl)),
                _allowInsecureLocal)
            : [];
        // A cache from another main server is dropped, so only the built-in list remains.
        _instances = ServerInstances.Merge(remembered, _builtIn);

        // Manual address edits are caught here. Reconcile then lines up the address with the
        // country at startup.
        settings.PropertyChanged += OnSettingsChanged;
        Reconcile();
    }

    /// <summary>Известные серверы: полученные с главного сервера и встроенные.</summary>
    public IReadOnlyList<ServerInstance> Instances => _instances;

    /// <summary>Есть что выбирать — иначе выбора в интерфейсе нет вовсе.</summary>
    public bool HasChoice => _instances.Count > 1;

    /// <summary>Выбранный сервер; null — адрес задан вручную в настройках.</summary>
    public ServerInstance? Selected => ServerInstances.FindByAddress(_instances, _settings.ApiBaseUrl);

    /// <summary>Адрес сервера страны, записанной в настройках.</summary>
    public string? HomeAddress => ServerInstances.HomeAddress(_instances, _settings.InstanceCode, _mainApiUrl);

    /// <summary>Запрашивает список с главного сервера — только до пейринга.</summary>
    public Task RefreshAsync(CancellationToken ct = default)
    {
        if (_auth.IsPaired) return Task.CompletedTask;
        // Сначала сверить адрес, потом запрашивать список; идущий запрос не повторяется
        Reconcile();
        // Reconcile writes through Write, so OnSettingsChanged does not fire for it, and Selected
        // has to be announced here.
        OnPropertyChanged(nameof(Selected));
        var running = _refresh;
        // A second caller shares the running fetch, and its token is ignored. A finished task is
        // replaced.
        return running is null || running.IsCompleted ? _refresh = FetchAsync(ct) : running;
    }

    /// <summary>Выбор человека: адрес берётся только из списка по коду страны —
    /// подменить его через этот метод нельзя.</summary>
    public bool Select(ServerInstance instance)
    {
        // The address always comes from the list, so an ApiUrl passed in the argument is never
        // used.
        var known = ServerInstances.FindByCode(_instances, instance.Code);
        if (known is null) return false;
        Write(() =>
        {
            _settings.ApiBaseUrl = known.ApiUrl;
            _settings.InstanceCode = known.Code;
            _settings.ServerAddressIsCustom = false;
        });
        AppLog.Info("instances", "страна выбрана: " + known.Code + " · сервер " + known.ApiUrl);
        OnPropertyChanged(nameof(Selected));
        return true;
    }

    /// <summary>Выбор по коду страны, без учёта регистра и пробелов по краям.</summary>
    public bool SelectByCode(string code)
    {
        // For example, " us " becomes "US".
        var known = ServerInstances.FindByCode(_instances, code.Trim().ToUpperInvariant());
        return known is not null && Select(known);
    }

    /// <summary>После пейринга закрепляет страну выбранного сервера.</summary>
    public void ConfirmPaired()
    {
        // A manually typed address matches no country, so nothing is pinned.
        var used = Selected;
        if (used is null) return;
        Write(() =>
        {
            _settings.InstanceCode = used.Code;
            _settings.ServerAddressIsCustom = false;
        });
    }

    // Пока адрес удерживается, сверка откладывается до освобождения
    private int _holds;
    private bool _reconcilePending;
    private bool _writing;

    private sealed class Hold : IDisposable
    {
        private readonly InstanceDirectory _owner;
        private int _released;

        public Hold(InstanceDirectory owner) => _owner = owner;

        public void Dispose()
        {
            // Disposing twice releases the hold only once. A second release would drop another
            // caller's hold.
            if (Interlocked.Exchange(ref _released, 1) == 0) _owner.Release();
        }
    }

    public IDisposable HoldAddress()
    {
        Interlocked.Increment(ref _holds);
        return new Hold(this);
    }

    private async Task FetchAsync(CancellationToken ct)
    {
        // Своими руками, а не через StoreApi: у того клиента долгий таймаут, запрос
        // через него мог пережить уже сменившийся выбор страны.
        IReadOnlyList<ServerInstance> fetched;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _mainApiUrl + "/api/public/instances");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                AppLog.Debug("instances", $"список стран: сервер ответил {(int)response.StatusCode}");
                return;
            }
            fetched = ServerInstances.ParseResponse(
                await response.Content.ReadAsStringAsync(ct), _allowInsecureLocal, _mainApiUrl);
        }
        catch (Exception ex)
        {
            // Главный сервер недоступен — останется запомненный с прошлого раза список либо встроенный
            AppLog.Debug("instances", "список стран не получен: " + ex.Message);
            return;
        }
        // Пустой список не применяем, как и любой список после пейринга
        if (fetched.Count == 0 || _auth.IsPaired) return;
        Apply(ServerInstances.Merge(fetched, _builtIn), cache: true);
    }

    private void Apply(IReadOnlyList<ServerInstance> merged, bool cache)
    {
        // Change events fire only when the list really differs.
        if (!merged.SequenceEqual(_instances))
        {
            _instances = merged;
            AppLog.Info("instances", "страны: " + string.Join(", ", merged.Select(i => i.Code)));
            OnPropertyChanged(nameof(Instances));
            OnPropertyChanged(nameof(HasChoice));
        }
        if (cache)
        {
            // Список, совпадающий со встроенным, в кеш не кладём
            IReadOnlyList<ServerInstance> remembered = merged.SequenceEqual(_builtIn) ? [] : merged;
            // This writes only when there is something new. If the list equals the built-in one,
            // comes from the same main server and the stored list is already empty, nothing is
            // written.
            if (remembered.Count > 0
                || !ServerInstances.SameAddress(_settings.KnownInstancesSource, _mainApiUrl)
                || !_settings.KnownInstances.SequenceEqual(remembered))
                _settings.RememberInstances(remembered, _mainApiUrl);
        }
        // The new list may change the country's address.
        Reconcile();
        OnPropertyChanged(nameof(Selected));
    }

    /// <summary>Сверяет адрес сервера со страной; пока адрес удерживается — откладывает сверку.</summary>
    private void Reconcile()
    {
        if (Volatile.Read(ref _holds) > 0)
        {
            _reconcilePending = true;
            return;
        }
        var address = ServerInstances.ResolveAddress(
            _instances, _settings.ApiBaseUrl, _mainApiUrl, _settings.InstanceCode,
            isPaired: _auth.IsPaired,
            addressIsCustom: _settings.ServerAddressIsCustom,
            regionCode: _region());
        // null means the current address stays.
        if (address is null) return;
        Write(() => _settings.ApiBaseUrl = address);
        AppLog.Info("instances", "адрес сервера по стране: " + (Selected?.Code ?? "—") + " · " + address);
    }

    private void Release()
    {
        // Only the last release, and only one with a deferred reconcile, runs it.
        if (Interlocked.Decrement(ref _holds) != 0 || !_reconcilePending) return;
        _reconcilePending = false;
        Reconcile();
        OnPropertyChanged(nameof(Selected));
    }

    /// <summary>Адрес, изменённый не через этот класс, помечается как ручной,
    /// если он не совпадает с адресом страны.</summary>
    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other properties and this class's own writes are not manual edits.
        if (e.PropertyName != nameof(AppSettings.ApiBaseUrl) || _writing) return;
        var custom = !ServerInstances.SameAddress(_settings.ApiBaseUrl, HomeAddress);
        if (_settings.ServerAddressIsCustom != custom) Write(() => _settings.ServerAddressIsCustom = custom);
        OnPropertyChanged(nameof(Selected));
    }

    // Собственная запись: не принимать её за ручную правку адреса
    private void Write(Action change)
    {
        // Settings raise PropertyChanged inside change. The flag makes OnSettingsChanged skip that
        // event.
        _writing = true;
        try { change(); }
        finally { _writing = false; }
    }
}
