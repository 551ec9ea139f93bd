using System.Text.Encodings.Web;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Models;
using EldeVex.Core.Security;
using EldeVex.Core.Serialization;

namespace EldeVex.Core.Services;

/// <summary>
/// Persisted per-device configuration: which backend to talk to, the device label and a few
/// behaviour toggles. Stored in the user data directory.
/// </summary>
public sealed partial class AppSettings : ObservableObject
{
    private static readonly JsonSerializerOptions FileOptions
        = AppJsonContext.CreateOptions(indented: true, encoder: JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

    private readonly string _path;
    /// <summary>
    /// True only while Load copies the file into the properties. Each setter fires its On...Changed
    /// hook, and without this flag every assignment would rewrite the file while later fields still
    /// held their defaults.
    /// </summary>
    private bool _isLoading;

    public AppSettings(string? path = null)
    {
        _path = path ?? Path.Combine(AppPaths.DataDirectory, "settings.json");
        // A missing, unreadable or malformed file leaves the field defaults. Nothing is written
        // until the first change.
        Load();
    }

    public IReadOnlyList<ServerInstance> KnownInstances { get; private set; } = [];

    /// <summary>Where the current <see cref="KnownInstances"/> list came from; <c>null</c> when the list is empty. Persisted with the list.</summary>
    public string? KnownInstancesSource { get; private set; }

    public void RememberInstances(IReadOnlyList<ServerInstance> instances, string source)
    {
        // An empty list always comes with a null source. Load and Save apply the same rule.
        KnownInstances = instances.Count == 0 ? Array.Empty<ServerInstance>() : instances;
        KnownInstancesSource = instances.Count == 0 ? null : source;
        Save();
    }

    /// <summary>Resolved backend root URI or <c>null</c> if the setting is empty / malformed /
    /// not an http(s) URI.</summary>
    public Uri? BaseUri
    {
        get
        {
            if (Uri.TryCreate(ApiBaseUrl.Trim(), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return uri;
            }
            return null;
        }
    }

    [ObservableProperty] private string _apiBaseUrl = "https://api.pos-backend.example";

    /// <summary>Tenant <c>login_code</c> chosen on the sign-in screen (may be empty).</summary>
    [ObservableProperty] private string? _instanceCode;

    /// <summary>Whether the user explicitly overrode the instance's backend URL.</summary>
    [ObservableProperty] private bool _serverAddressIsCustom;
    /// <summary>Human label for this cashier workstation (e.g. "Касса у входа").</summary>
    [ObservableProperty] private string _deviceLabel = string.Empty;
    /// <summary>Hide the "Касса N · Общая выручка" line in the header (the label still shows when shifts are on).</summary>
    [ObservableProperty] private bool _hideRevenue;
    /// <summary>When shifts are on, block the "Открыть смену" button on this device (someone else works the desk).</summary>
    [ObservableProperty] private bool _shiftOpenDenied;
    /// <summary>When shifts are on, block the "Закрыть смену" button on this device.</summary>
    [ObservableProperty] private bool _shiftCloseDenied;
    /// <summary>Who is currently at this cashier station. Empty until set.</summary>
    [ObservableProperty] private string _cashierName = string.Empty;
    /// <summary>Light / Dark / (follow OS).</summary>
    [ObservableProperty] private AppAppearance _appearance = AppAppearance.System;
    /// <summary>Play a sound when a brand-new order lands on screen.</summary>
    [ObservableProperty] private bool _soundOnNewOrder = true;
    /// <summary>Full screen (kiosk) mode. Default ON on Windows, off elsewhere.</summary>
    [ObservableProperty] private bool _fullScreen = OperatingSystem.IsWindows();
    /// <summary>Launch the app as soon as the user logs into the OS. Default ON.</summary>
    [ObservableProperty] private bool _autoStart = true;

    /// <summary>Verbose diagnostics. Off by default.</summary>
    [ObservableProperty] private bool _verboseLogging;

    /// <summary>
    /// Self-host update manifest URL. Empty uses the default update feed.
    /// </summary>
    [ObservableProperty] private string? _updateFeedUrl;

    /// <summary>Customer-facing display — fullscreen on cashier OR a companion app on another machine / phone.</summary>
    [ObservableProperty] private CustomerDisplayMode _customerDisplayMode = CustomerDisplayMode.Local;
    /// <summary>Companion connection details. Empty until paired.</summary>
    [ObservableProperty] private string? _customerDisplaySource;
    /// <summary>Display name of the paired companion.</summary>
    [ObservableProperty] private string? _customerDisplaySourceName;

    /// <summary>
    /// BaseUri is derived from ApiBaseUrl, so binding targets have to be told it changed too.
    /// </summary>
    partial void OnApiBaseUrlChanged(string value)
    {
        OnPropertyChanged(nameof(BaseUri));
        Save();
    }

    partial void OnInstanceCodeChanged(string? value) => Save();
    partial void OnServerAddressIsCustomChanged(bool value) => Save();
    partial void OnDeviceLabelChanged(string value) => Save();
    partial void OnHideRevenueChanged(bool value) => Save();
    partial void OnShiftOpenDeniedChanged(bool value) => Save();
    partial void OnShiftCloseDeniedChanged(bool value) => Save();
    partial void OnCashierNameChanged(string value) => Save();
    partial void OnAppearanceChanged(AppAppearance value) => Save();
    partial void OnSoundOnNewOrderChanged(bool value) => Save();
    partial void OnVerboseLoggingChanged(bool value) => Save();
    partial void OnFullScreenChanged(bool value) => Save();
    partial void OnAutoStartChanged(bool value) => Save();
    partial void OnUpdateFeedUrlChanged(string? value) => Save();
    partial void OnCustomerDisplayModeChanged(CustomerDisplayMode value) => Save();
    partial void OnCustomerDisplaySourceChanged(string? value) => Save();
    partial void OnCustomerDisplaySourceNameChanged(string? value) => Save();

    private void Load()
    {
        // Set before the first assignment so that no Save runs in the middle of loading. If the
        // file is bad and the load throws partway, the file on disk is left as it was.
        _isLoading = true;
        try
        {
            if (!File.Exists(_path)) return;
            var data = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(_path), FileOptions);
            if (data is null) return;
            if (!string.IsNullOrWhiteSpace(data.ApiBaseUrl)) ApiBaseUrl = data.ApiBaseUrl.TrimEnd('/');
            InstanceCode = string.IsNullOrWhiteSpace(data.InstanceCode) ? null : data.InstanceCode.Trim();
            // "== true" turns a missing or null value into false.
            ServerAddressIsCustom = data.ServerAddressIsCustom == true;
            // Rows read from the file go back through ServerInstances.Validate. A missing or empty
            // list loads as an empty array.
            KnownInstances = data.Instances is { Count: > 0 } rows
                ? ServerInstances.Validate(rows.Select(row => (row.Code, row.Name, row.ApiUrl)), ServerInstances.InsecureLocalAllowed)
                : Array.Empty<ServerInstance>();
            // The source is dropped when no row survives validation, so a source never points at
            // an empty list.
            KnownInstancesSource = KnownInstances.Count == 0 || string.IsNullOrWhiteSpace(data.InstancesFrom)
                ? null : data.InstancesFrom.Trim();
            DeviceLabel = data.DeviceLabel ?? string.Empty;
            HideRevenue = data.HideRevenue;
            ShiftOpenDenied = data.ShiftOpenDenied == true;
            ShiftCloseDenied = data.ShiftCloseDenied == true;
            CashierName = data.CashierName ?? string.Empty;
            Appearance = AppAppearanceExtensions.Parse(data.Appearance);
            SoundOnNewOrder = data.SoundOnNewOrder ?? true;
            VerboseLogging = data.VerboseLogging == true;
            // A missing value takes the OS default. A stored false stays false, even on Windows.
            FullScreen = data.FullScreen ?? OperatingSystem.IsWindows();
            AutoStart = data.AutoStart ?? true;
            UpdateFeedUrl = string.IsNullOrWhiteSpace(data.UpdateFeedUrl) ? null : data.UpdateFeedUrl.Trim();
            CustomerDisplayMode = CustomerDisplayModeExtensions.Parse(data.CustomerDisplayMode);
            CustomerDisplaySource = string.IsNullOrWhiteSpace(data.CustomerDisplaySource) ? null : data.CustomerDisplaySource.Trim();
            CustomerDisplaySourceName = string.IsNullOrWhiteSpace(data.CustomerDisplaySourceName) ? null : data.CustomerDisplaySourceName.Trim();
        }
        catch (Exception)
        {
        }
        finally
        {
            // Cleared even after a failed or early-return load, so changes made later are still
            // saved.
            _isLoading = false;
        }
    }

    private void Save()
    {
        // Skips the write during Load. The file is only rewritten after a real change.
        if (_isLoading) return;
        try
        {
            // Creates the data directory on the first save. After that the call does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Defaults and false flags are written as null, which Load reads back as the same
            // value. FullScreen, AutoStart and SoundOnNewOrder are always written, so once saved
            // they no longer follow their defaults.
            var snapshot = new Snapshot
            {
                ApiBaseUrl = ApiBaseUrl,
                InstanceCode = InstanceCode,
                ServerAddressIsCustom = ServerAddressIsCustom ? true : null,
                InstancesFrom = KnownInstances.Count == 0 ? null : KnownInstancesSource,
                Instances = KnownInstances.Count == 0 ? null
                    : KnownInstances.Select(i => new Snapshot.InstanceRow { Code = i.Code, Name = i.Name, ApiUrl = i.ApiUrl }).ToList(),
                DeviceLabel = string.IsNullOrWhiteSpace(DeviceLabel) ? null : DeviceLabel,
                HideRevenue = HideRevenue,
                ShiftOpenDenied = ShiftOpenDenied ? true : null,
                ShiftCloseDenied = ShiftCloseDenied ? true : null,
                CashierName = string.IsNullOrWhiteSpace(CashierName) ? null : CashierName,
                Appearance = Appearance == AppAppearance.System ? null : Appearance.ToString(),
                SoundOnNewOrder = SoundOnNewOrder,
                VerboseLogging = VerboseLogging ? true : null,
                FullScreen = FullScreen,
                AutoStart = AutoStart,
                UpdateFeedUrl = UpdateFeedUrl,
                CustomerDisplayMode = CustomerDisplayMode == CustomerDisplayMode.Local
                    ? null : CustomerDisplayModeExtensions.ToSettingValue(CustomerDisplayMode),
                CustomerDisplaySource = CustomerDisplaySource,
                CustomerDisplaySourceName = CustomerDisplaySourceName,
            };
            // Replaces the whole file with the current snapshot. On failure the error is only
            // logged and the values in memory stay as they are.
            File.WriteAllText(_path, JsonSerializer.Serialize(snapshot, FileOptions));
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(AppSettings), "save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The on-disk shape of the settings. Nullable members tell a missing key apart from an
    /// explicit false or empty value.
    /// </summary>
    internal sealed class Snapshot
    {
        public string? ApiBaseUrl { get; init; }
        public string? InstanceCode { get; init; }
        public bool? ServerAddressIsCustom { get; init; }
        public string? InstancesFrom { get; init; }
        public List<InstanceRow>? Instances { get; init; }
        public string? DeviceLabel { get; init; }
        /// <summary>
        /// Not nullable: a missing key reads as false.
        /// </summary>
        public bool HideRevenue { get; init; }
        public bool? ShiftOpenDenied { get; init; }
        public bool? ShiftCloseDenied { get; init; }
        public string? CashierName { get; init; }   // null/absent ⇒ no one at this station
        public string? Appearance { get; init; }    // null/absent ⇒ follow OS
        public bool? SoundOnNewOrder { get; init; }     // null/absent ⇒ default true
        public bool? VerboseLogging { get; init; }      // null/absent ⇒ default false
        public bool? FullScreen { get; init; }          // null/absent ⇒ OperatingSystem.IsWindows()
        public bool? AutoStart { get; init; }           // null/absent ⇒ default true
        public string? UpdateFeedUrl { get; init; }
        public string? CustomerDisplayMode { get; init; } // null ⇒ local.
        public string? CustomerDisplaySource { get; init; }
        public string? CustomerDisplaySourceName { get; init; }

        internal sealed class InstanceRow
        {
            public string? Code { get; init; }
            public string? Name { get; init; }
            public string? ApiUrl { get; init; }
        }
    }
}
