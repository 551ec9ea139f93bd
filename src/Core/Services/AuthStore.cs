/*
 * Keeps the till's pairing with an establishment. The constructor loads it from a SecretStore, and
 * observable properties let bindings see changes. ApplyPairing sets the properties and then
 * persists each value under the key used for loading. Logout nulls the properties and clears the
 * store. IsPaired is recomputed whenever DeviceKey or EstablishmentId changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Security;

namespace EldeVex.Core.Services;

/// <summary>
/// Состояние привязки устройства кассы к заведению.
/// Реактивно: свойства оповещают об изменениях.
/// </summary>
public sealed partial class AuthStore : ObservableObject
{
    /// <summary>
    /// The constructor and ApplyPairing must use the same key names, or the saved pairing would not
    /// be found on the next construction.
    /// </summary>
    private static class Keys
    {
        public const string DeviceKey = "device.key";
        public const string DeviceId = "device.id";
        public const string DeviceName = "device.name";
        public const string EstablishmentId = "establishment.id";
        public const string EstablishmentName = "establishment.name";
    }

    private readonly SecretStore _secrets;

    public AuthStore(SecretStore secrets)
    {
        _secrets = secrets;

        // Writing the backing fields directly sets the starting values without raising change
        // notifications.
        _deviceKey = secrets.Read(Keys.DeviceKey);
        _deviceId  = secrets.Read(Keys.DeviceId);
        _deviceName = secrets.Read(Keys.DeviceName);
        _establishmentId   = secrets.Read(Keys.EstablishmentId);
        _establishmentName = secrets.Read(Keys.EstablishmentName);
    }

    // Устройство привязано к заведению?
    public bool IsPaired => !string.IsNullOrEmpty(DeviceKey) && !string.IsNullOrEmpty(EstablishmentId);

    /// <summary>
    /// IsPaired is computed and has no setter, so these generated setters raise its change
    /// notification on its behalf.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsPaired))]
    private string? _deviceKey;
    [ObservableProperty] private string? _deviceId;
    [ObservableProperty] private string? _deviceName;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsPaired))]
    private string? _establishmentId;
    [ObservableProperty] private string? _establishmentName;

    /// <summary>Сохраняет привязку устройства.</summary>
    public void ApplyPairing(DevicePairingSession session)
    {
        // Setting both DeviceKey and EstablishmentId here can raise the IsPaired notification
        // twice.
        DeviceKey = session.ApiKey;
        DeviceId = session.DeviceId;
        DeviceName = session.DeviceName;
        EstablishmentId = session.EstablishmentId;
        EstablishmentName = session.EstablishmentName;

        _secrets.Write(Keys.DeviceKey, session.ApiKey);
        _secrets.Write(Keys.DeviceId, session.DeviceId);
        _secrets.Write(Keys.DeviceName, session.DeviceName);
        _secrets.Write(Keys.EstablishmentId, session.EstablishmentId);
        _secrets.Write(Keys.EstablishmentName, session.EstablishmentName);
    }

    /// <summary>Полная отвязка устройства.</summary>
    public void Logout()
    {
        // With DeviceKey and EstablishmentId null, IsPaired turns false and bound views are
        // notified.
        DeviceKey = null;
        DeviceId = null;
        DeviceName = null;
        EstablishmentId = null;
        EstablishmentName = null;
        _secrets.Clear();
    }

}
