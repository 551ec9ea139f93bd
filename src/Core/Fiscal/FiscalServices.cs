using System;
using System.Buffers.Text;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Core.Security;
using EldeVex.Core.Services;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Всё, что пробивает и доотдаёт чеки одной кассы, — одно на весь процесс.
/// Dispose нет: живёт до конца процесса.
/// </summary>
public sealed class FiscalServices
{
    /// <summary>
    /// All services share one Gate, so sales, shifts, refunds and settling are serialized through
    /// it. The journal is built first because the others use it.
    /// </summary>
    public FiscalServices(
        FiscalSettingsStore device, FiscalRegistrar registrar,
        FiscalGate? gate = null, string? journalPath = null, FiscalApi? api = null)
    {
        Device = device;
        Registrar = registrar;
        Gate = gate ?? new FiscalGate();
        Journal = new FiscalJournal(journalPath);
        Settler = new FiscalSettler(Journal, registrar);
        Shifts = new FiscalShiftService(Journal, registrar, Gate, Settler);
        Sales = new FiscalSaleStep(Journal, registrar, Gate, Settler, Shifts);
        // Without an API the reporter gets a delegate that does nothing.
        Reporter = api is null
            ? new FiscalDocumentReporter(Journal, _ => Task.CompletedTask)
            : new FiscalDocumentReporter(Journal, api);
        Refunds = new FiscalRefundService(Journal, registrar, Gate, Settler, Shifts, api, Reporter);
        Api = api;
    }

    /// <summary>Адрес ФР этой кассы.</summary>
    public FiscalSettingsStore Device { get; }

    public FiscalRegistrar Registrar { get; }

    public FiscalGate Gate { get; }

    public FiscalJournal Journal { get; }

    public FiscalSettler Settler { get; }

    public FiscalShiftService Shifts { get; }

    public FiscalSaleStep Sales { get; }

    public FiscalDocumentReporter Reporter { get; }

    public FiscalRefundService Refunds { get; }

    public FiscalApi? Api { get; }
}

/// <summary>
/// Адрес ФР этой кассы.
///
/// Хранится в файле в каталоге данных: читается при запуске, пишется при сохранении.
/// </summary>
public sealed class FiscalSettingsStore
{
    private readonly string _path;

    private FiscalDeviceProfile? _profile;
    private readonly Lock _gate = new();

    public FiscalSettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(AppPaths.DataDirectory, "fiscal-device.json");
        _profile = Load();
    }

    /// <summary>Событие на смену адреса. Сообщения в нём нет — слушай <see cref="Profile"/>.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Текущий адрес в памяти процесса, без диска.
    /// </summary>
    public FiscalDeviceProfile? Profile
    {
        get { using (_gate.EnterScope()) return _profile; }
    }

    public void Save(FiscalDeviceProfile profile)
    {
        using (_gate.EnterScope())
        {
            // When the incoming profile is equal by == to the current one, there is no disk write,
            // no log and no event.
            if (_profile == profile)
            {
                return; // сохраняют ровно то, что есть
            }

            // Memory is updated before the disk. After a failed write the process keeps the new
            // address and the file keeps the old one.
            _profile = profile;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                SafeFile.WriteAllText(_path, Encode(profile));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Память уже новая, процесс о ней знает; на следующем пуске спросят заново.
                AppLog.Warn("fiscal", "адрес ФР не записан на диск: " + error.Message);
            }
        }

        // The log and the event run after the lock is released. They run even when the disk write
        // failed.
        AppLog.Info(
            "fiscal",
            $"ФР кассы: {profile.Address}, пробивает чеки: {(profile.Enabled ? "да" : "нет")}, ящик на ФР: {(profile.DrawerOnFr ? "да" : "нет")}");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Убрать ФР с этой кассы.
    /// </summary>
    public void Clear()
    {
        using (_gate.EnterScope())
        {
            if (_profile is null)
            {
                return; // убирать нечего
            }

            _profile = null;

            try
            {
                // File.Delete does not throw for a missing file, so a file that was never written
                // is fine here.
                File.Delete(_path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // На следующем пуске файл оживёт со старым адресом.
                AppLog.Warn("fiscal", "файл с адресом ФР не удалён: " + error.Message);
            }
        }

        AppLog.Info("fiscal", "ФР с этой кассы убран");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private FiscalDeviceProfile? Load()
    {
        try
        {
            // Only IO and access errors are caught. Content that can't be read as a profile comes
            // back null from Decode.
            return File.Exists(_path) ? Decode(File.ReadAllText(_path)) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Недоступный файл — экран спросит адрес, как если бы его не было.
            AppLog.Warn("fiscal", "адрес ФР не прочитан: " + error.Message);
            return null;
        }
    }

    internal static string Encode(FiscalDeviceProfile profile) => FiscatJson.Text(new JsonObject
    {
        ["host"] = profile.Host,
        ["port"] = profile.Port,
        ["drawerOnFr"] = profile.DrawerOnFr,
        ["enabled"] = profile.Enabled,
    });

    internal static FiscalDeviceProfile? Decode(string raw)
    {
        var json = FiscatJson.ParseObject(raw);
        if (json is null || FiscatJson.StrictString(json, "host") is not { } host)
        {
            return null;
        }

        // A missing port defaults to 8002. A port outside 1..65535 rejects the whole file instead
        // of being clamped.
        var port = FiscatJson.Whole(json, "port") ?? FiscalDeviceProfile.DefaultPort;
        if (port is < 1 or > 65535)
        {
            return null;
        }

        // Файл из ручной правки: адрес, который сама форма не написала бы, просто не поднять.
        var profile = new FiscalDeviceProfile
        {
            Host = host,
            Port = (int)port,
            DrawerOnFr = FiscatJson.Flag(json, "drawerOnFr") ?? false,
            Enabled = FiscatJson.Flag(json, "enabled") ?? true,
        };
        // The built address must parse again, or the file counts as having no device.
        return FiscalDeviceProfile.ParseAddress(profile.Address) is not null ? profile : null;
    }
}
