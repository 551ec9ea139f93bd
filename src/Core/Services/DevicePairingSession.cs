/*
 * Bundles an API key with device and establishment IDs and names.
 */
namespace EldeVex.Core.Services;

/// <summary>
/// Positional record, so equality compares all five strings by value.
/// </summary>
public sealed record DevicePairingSession(
    string ApiKey,
    string DeviceId,
    string DeviceName,
    string EstablishmentId,
    string EstablishmentName);
